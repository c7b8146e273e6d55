/*
 * Litter turns a kind number and a 2D ground point into one cluster of props. A switch on kind
 * chooses the branch, and every branch adds shapes through calls on _c and _gl placed around c,
 * the point returned by At(p). One yaw is drawn before the switch and reused by the branch, so all
 * parts of one prop share a heading. Branches that spread parts sideways re-ask _h or At for each
 * part's own height. Kinds 3 and 11 also call Static with a GoblinAct, and any kind outside 0 to
 * 17 falls through to the default mushroom branch.
 */
namespace ZaltaNia;
public sealed partial class GoblinCity{
/// <summary>
/// yaw comes from V(0,6.2831855f), one full turn in radians, and is read by most cases below.
/// </summary>
void Litter(int kind,Godot.Vector2 p){var c=At(p);float yaw=V(0,6.2831855f);switch(kind){
case 0:for(int i=0;i<9;i++){var q=c+new Godot.Vector3(V(-0.5f,0.5f),V(0.03f,0.2f),V(-0.5f,0.5f));Stick(q,q+new Godot.Vector3(V(-0.4f,0.4f),V(-0.02f,0.12f),V(-0.4f,0.4f)),V(0.02f,0.035f));}
// Four arcs sit 0.17 apart, at x = -0.3, -0.13, 0.04 and 0.21. Each rises to 0.36 while running
// 0.5 back in z.
for(int i=0;i<4;i++){var f=c+new Godot.Vector3(-0.3f+i*0.17f,0.02f,0.3f);_c.Pipe(new[]{f,f+new Godot.Vector3(0,0.3f,-0.12f),f+new Godot.Vector3(0,0.36f,-0.34f),f+new Godot.Vector3(0,0.2f,-0.5f)},0.018f,0.01f,Bone,4);}
// Basis products apply right to left, so the -0.3 tilt about Right happens in the skull's own
// frame and the yaw turn comes after it.
Skull(c+new Godot.Vector3(0.1f,0.26f,-0.05f),0.3f,new Godot.Basis(Godot.Vector3.Up,yaw)*new Godot.Basis(Godot.Vector3.Right,-0.3f));break;
// There are 1+Pick(3) poles spaced 0.5 apart along x. Each base starts 0.3 below its foot point
// and its top ends 1.7 to 2.5 higher.
case 1:for(int i=0;i<1+Pick(3);i++){var f=c+new Godot.Vector3(i*0.5f,0,V(-0.2f,0.2f));var t=f+new Godot.Vector3(V(-0.3f,0.3f),V(1.7f,2.5f),V(-0.3f,0.3f));_c.Tube(f-Godot.Vector3.Up*0.3f,t,0.045f,0.03f,Wood*0.8f,5,true);
// yaw+i turns each pole's skull one radian further than the one before.
Skull(t+Godot.Vector3.Up*0.1f,V(0.28f,0.36f),new Godot.Basis(Godot.Vector3.Up,yaw+i),Chance(0.25f));
_c.Ball(t-Godot.Vector3.Up*0.35f,new Godot.Vector3(0.16f,0.5f,0.03f),Rag*V(0.8f,1.6f),6,new Godot.Basis(Godot.Vector3.Up,yaw));}break;
case 2:for(int i=0;i<2+Pick(4);i++)GoblinModel.Bag(_c,c+new Godot.Vector3(V(-0.5f,0.5f),0,V(-0.5f,0.5f)),V(0.6f,1f),(Chance(0.5f)?Sack:new Godot.Color(0.45f,0.38f,0.27f))*V(0.8f,1.1f),V(-0.6f,0.6f),V(0,6));break;
case 3:for(int i=0;i<2+Pick(3);i++){var q=c+new Godot.Vector3(V(-0.5f,0.5f),0,V(-0.5f,0.5f));GoblinModel.Bag(_c,q,V(0.5f,0.8f),Sack,V(-0.4f,0.4f),V(0,6));}
// The top point is (0,0,0.75) turned by yaw, then moved by the same (0.6,0,0.1) offset as the
// extra bag. With yaw 0 this gives c+(0.6,0,0.85), and its height is then re-taken from _h.
GoblinModel.Bag(_c,c+new Godot.Vector3(0.6f,0.12f,0.1f),0.7f,Sack,1.35f,yaw);var top=c+Godot.Basis.FromEuler(new Godot.Vector3(0,yaw,0),Godot.EulerOrder.Yxz)*new Godot.Vector3(0,0,0.75f)+new Godot.Vector3(0.6f,0,0.1f);top.Y=_h(top.X,top.Z);
// The coin seed comes from p.X alone, so hoards placed at the same X get the same seed.
_c.Ball(top+Godot.Vector3.Up*0.03f,new Godot.Vector3(0.7f,0.16f,0.7f),Gold*0.85f,8);GoblinModel.Coins(_c,top+Godot.Vector3.Up*0.09f,0.45f,26,(uint)(p.X*HalfLong));
_gl.Ball(top+new Godot.Vector3(0.1f,0.13f,0.05f),0.035f,new Godot.Color(1f,0.95f,0.6f),5);
// gp lies 1.5 from the hoard base point along Dir(pi/2-yaw). The heading passed to Static is the
// angle of the vector from gp back to that base point, so the figure is turned toward the hoard.
if(Chance(0.4f)){var gp=p+new Godot.Vector2(0.6f,0.1f)+Dir(Godot.Mathf.Pi/2-yaw)*1.5f;Static(gp,(p+new Godot.Vector2(0.6f,0.1f)-gp).Angle(),GoblinAct.Sit,GoblinCarry.GoldPot,V(0.9f,1.1f),Pick(5));}break;
// A new four-colour array is built for every jug and one entry is chosen by Pick(4).
case 4:for(int i=0;i<3+Pick(5);i++){var ch=new[]{new Godot.Color(0.62f,0.33f,0.2f),new Godot.Color(0.66f,0.52f,0.28f),new Godot.Color(0.38f,0.37f,0.36f),new Godot.Color(0.3f,0.36f,0.3f)}[Pick(4)];
// Roughly a quarter of jugs are raised 0.16 and tipped 1.5 about Right in their own frame, then
// spun by a random turn.
bool sh=Chance(0.25f);GoblinModel.Jug(_c,c+new Godot.Vector3(V(-0.7f,0.7f),sh?0.16f:0,V(-0.7f,0.7f)),V(0.35f,0.75f),ch,sh?new Godot.Basis(Godot.Vector3.Up,V(0,6))*new Godot.Basis(Godot.Vector3.Right,1.5f):new Godot.Basis(Godot.Vector3.Up,V(0,6)));}break;
// Each mushroom samples At at its own point q2 rather than using c. ms scales both the stem radii
// and the whole cap profile.
case 5:for(int i=0;i<4+Pick(7);i++){var q2=p+new Godot.Vector2(V(-0.7f,0.7f),V(-0.7f,0.7f));float ms=V(0.08f,0.28f);var cb=At(q2);var t=cb+new Godot.Vector3(V(-0.06f,0.06f),V(0.15f,0.6f),V(-0.06f,0.06f));
_c.Tube(cb-Godot.Vector3.Up*0.05f,t,ms*0.28f,ms*0.2f,Cream,5,true);_gl.Lathe(new Godot.Transform3D(new Godot.Basis(Godot.Vector3.Right,V(-0.3f,0.3f)),t),
new(float,float)[]{(ms*0.2f,-0.1f*ms),(ms,0),(ms*0.9f,ms*0.3f),(ms*0.5f,ms*0.62f),(0,ms*0.72f)},new Godot.Color[]{new(0.08f,0.42f,0.34f),new(0.22f,0.5f,0.12f),new(0.34f,0.15f,0.52f)}[Pick(3)]);}break;
// Five layers each rise 0.07 and shrink both widths by 0.07, so the top layer's widths fall
// between 0.12 and 0.42.
case 6:for(int i=0;i<5;i++)_c.Ball(c+new Godot.Vector3(V(-0.3f,0.3f),0.1f+i*0.07f,V(-0.3f,0.3f)),
new Godot.Vector3(V(0.4f,0.7f)-i*0.07f,0.26f,V(0.4f,0.7f)-i*0.07f),new Godot.Color(0.24f,0.17f,0.08f)*V(0.8f,1.2f),8);Flies(c+Godot.Vector3.Up*0.6f,0.5f);break;
// _h itself is passed to Drape together with p's coordinates.
case 7:_c.Drape(p.X,p.Y,V(0.6f,1.5f),_h,Slime*0.7f,0.045f,14,3,0.25f,Slime*0.4f,V(0,6));
for(int i=0;i<3;i++)_gl.Ball(c+new Godot.Vector3(V(-0.5f,0.5f),0.06f,V(-0.5f,0.5f)),new Godot.Vector3(0.14f,0.1f,0.14f),Slime*0.9f,6);break;
// ax is world Right turned by yaw, and the two posts stand 0.9 either side of c along it.
case 8:{var ax=Godot.Basis.FromEuler(new Godot.Vector3(0,yaw,0),Godot.EulerOrder.Yxz)*Godot.Vector3.Right;
var a=c-ax*0.9f;var b=c+ax*0.9f;a.Y=_h(a.X,a.Z);b.Y=_h(b.X,b.Z);
// Each post is sunk 0.3 and rises 1.5. Two short tubes from 1.45 to 1.75 splay 0.15 each way along
// ax cross Up, forming a fork across the bar's line.
foreach(var pst in new[]{a,b}){_c.Tube(pst-Godot.Vector3.Up*0.3f,pst+Godot.Vector3.Up*1.5f,0.045f,0.035f,Wood,5,true);
_c.Tube(pst+Godot.Vector3.Up*1.45f,pst+Godot.Vector3.Up*1.75f+ax.Cross(Godot.Vector3.Up)*0.15f,0.03f,0.015f,Wood,4,true);
_c.Tube(pst+Godot.Vector3.Up*1.45f,pst+Godot.Vector3.Up*1.75f-ax.Cross(Godot.Vector3.Up)*0.15f,0.03f,0.015f,Wood,4,true);}
// The bar at 1.55 lies inside the forks and overhangs each post by 0.15.
var aa=a+Godot.Vector3.Up*1.55f;var ab=b+Godot.Vector3.Up*1.55f;_c.Tube(aa-ax*0.15f,ab+ax*0.15f,0.025f,0.025f,Wood*1.2f,5,true);
// The fractions (i+0.5)/6 run from 1/12 to 11/12, which spreads the six hanging pieces evenly
// along the bar. Each hangs 0.22 to 0.3 below it.
for(int i=0;i<6;i++){var q=aa.Lerp(ab,(i+0.5f)/6f)-Godot.Vector3.Up*V(0.22f,0.3f);
_c.Ball(q,new Godot.Vector3(0.05f,0.32f,0.12f),new Godot.Color(0.5f,0.56f,0.58f)*V(0.7f,1.1f),7,new Godot.Basis(Godot.Vector3.Up,yaw+Godot.Mathf.Pi/2));
_c.Ball(q-Godot.Vector3.Up*0.19f,new Godot.Vector3(0.02f,0.1f,0.14f),new Godot.Color(0.32f,0.37f,0.4f),5,new Godot.Basis(Godot.Vector3.Up,yaw+Godot.Mathf.Pi/2));}}break;
case 9:var dir=new Godot.Vector3(Godot.Mathf.Cos(yaw),0,Godot.Mathf.Sin(yaw));
// hb is the pole tip, 3.1 up and 0.9 out along dir, and hub hangs 0.45 below it.
var hb=c+Godot.Vector3.Up*3.1f+dir*0.9f;var hub=hb-Godot.Vector3.Up*0.45f;
_c.Pipe(new[]{c-Godot.Vector3.Up*0.4f,c+Godot.Vector3.Up*1.5f-dir*0.2f,c+Godot.Vector3.Up*2.8f+dir*0.1f,hb},0.08f,0.035f,Wood*0.8f,6);
_c.Tube(hb,hub+Godot.Vector3.Up*0.16f,0.008f,0.008f,Dark*2f,3,false);
// The same cc colours both the glowing ball and the Light call, so they match.
var cc=new[]{new Godot.Color(0.7f,1f,0.35f),new Godot.Color(1f,0.6f,0.2f),new Godot.Color(0.5f,0.8f,1f)}[Pick(3)];_gl.Ball(hub,new Godot.Vector3(0.28f,0.36f,0.28f),cc,9);
_c.Torus(hub+Godot.Vector3.Up*0.16f,0.08f,0.02f,Iron*2,7,3);_c.Torus(hub-Godot.Vector3.Up*0.16f,0.09f,0.02f,Iron*2,7,3);Light(hub,cc,8,1.6f);break;
// The base runs from -0.4 to 0.5, and bt starts at the base top to track stacking height.
case 10:_c.Tube(c-Godot.Vector3.Up*0.4f,c+Godot.Vector3.Up*0.5f,0.3f,0.26f,Wood*0.7f,8,true);float bt=0.5f;
// Each tier's size rs drops by 0.05 per tier and its centre sits at bt+0.42*rs. For example, with
// rs = 0.7 the centre is at 0.794 and the next bt is 1.074.
for(int i=0;i<3+Pick(2);i++){float rs=V(0.6f,0.8f)-i*0.05f;var bb=new Godot.Basis(Godot.Vector3.Up,yaw+V(-0.3f,0.3f));var bh=c+Godot.Vector3.Up*(bt+rs*0.42f);
_c.Ball(bh,new Godot.Vector3(rs,rs*0.9f,rs),new[]{new Godot.Color(0.5f,0.14f,0.1f),new Godot.Color(0.2f,0.36f,0.3f),new Godot.Color(0.6f,0.48f,0.15f),Wood}[Pick(4)],10,bb);
// All face offsets scale with rs and are turned by bb, so the front features sit at 0.44*rs along
// the tier's own z.
_gl.Ball(bh+bb*new Godot.Vector3(-0.17f*rs,0.08f*rs,0.44f*rs),0.16f*rs,new Godot.Color(1f,0.85f,0.2f),6);
_gl.Ball(bh+bb*new Godot.Vector3(0.17f*rs,0.08f*rs,0.44f*rs),0.16f*rs,new Godot.Color(1f,0.85f,0.2f),6);
_c.Ball(bh+bb*new Godot.Vector3(0,-0.2f*rs,0.44f*rs),new Godot.Vector3(0.5f*rs,0.12f*rs,0.12f*rs),Dark,6,bb);
_c.Tube(bh+bb*new Godot.Vector3(-0.16f*rs,-0.2f*rs,0.46f*rs),bh+bb*new Godot.Vector3(-0.2f*rs,0.02f*rs,0.56f*rs),0.05f*rs,0.005f,
Bone,5,true);_c.Tube(bh+bb*new Godot.Vector3(0.16f*rs,-0.2f*rs,0.46f*rs),bh+bb*new Godot.Vector3(0.2f*rs,0.02f*rs,0.56f*rs),0.05f*rs,0.005f,Bone,5,true);
// The side pieces tilt 0.4 each way about Back, mirrored left and right.
_c.Ball(bh+bb*new Godot.Vector3(-0.55f*rs,0.1f*rs,0),new Godot.Vector3(0.5f*rs,0.2f*rs,0.05f),Wood,6,bb*new Godot.Basis(Godot.Vector3.Back,0.4f));
_c.Ball(bh+bb*new Godot.Vector3(0.55f*rs,0.1f*rs,0),new Godot.Vector3(0.5f*rs,0.2f*rs,0.05f),Wood,6,bb*new Godot.Basis(Godot.Vector3.Back,-0.4f));
bt+=rs*0.82f;}break;
// The two drums have r values of 0.42 and 0.3. The second is offset by (0.7,0,0.2) and grounded by
// _h at its own point.
case 11:for(int i=0;i<2;i++){float r=i==0?0.42f:0.3f;var q=c+new Godot.Vector3(i*0.7f,0,i*0.2f);q.Y=_h(q.X,q.Z);
_c.Lathe(new Godot.Transform3D(Godot.Basis.Identity,q),new(float,float)[]{(r*0.8f,-0.1f),(r,0.25f),(r*0.95f,0.55f),(r*0.9f,0.6f),(0,0.6f)},Wood*0.8f,Sack,11);
// The ring at 0.56 sits just under the 0.6 top of the profile.
_c.Torus(q+Godot.Vector3.Up*0.56f,r*0.94f,0.025f,Rag,11,4);}
// This figure uses a fixed offset and a fixed heading of pi/2, not yaw.
Static(p+new Godot.Vector2(0.3f,-0.72f),Godot.Mathf.Pi/2,GoblinAct.Drum,GoblinCarry.Drumsticks,V(0.9f,1.1f),Pick(5));break;
case 12:var ho=new Godot.Vector3(Godot.Mathf.Cos(yaw),0,Godot.Mathf.Sin(yaw));
var sp=c+Godot.Vector3.Up*3.3f+ho*1.0f;var sub=sp-Godot.Vector3.Up*0.95f;
_c.Pipe(new[]{c-Godot.Vector3.Up*0.4f,c+Godot.Vector3.Up*2.0f-ho*0.15f,c+Godot.Vector3.Up*3.2f+ho*0.2f,sp},0.1f,0.05f,Wood*0.7f,6);
_c.Tube(sp,sub+Godot.Vector3.Up*0.5f,0.012f,0.012f,Iron*2,3,false);
// Four rings are stood upright about Right and then spun by 0, pi/4, pi/2 and 3pi/4. Together with
// the flat ring below, they form a cage centred on sub.
for(int i=0;i<4;i++)_c.Torus(new Godot.Transform3D(new Godot.Basis(Godot.Vector3.Up,i*Godot.Mathf.Pi/4)*new Godot.Basis(Godot.Vector3.Right,Godot.Mathf.Pi/2),sub),0.5f,0.016f,Iron*1.7f,12,3);
_c.Torus(sub,0.5f,0.02f,Iron*1.7f,12,3);
Skull(sub-Godot.Vector3.Up*0.25f,0.26f,new Godot.Basis(Godot.Vector3.Up,yaw));
Stick(sub-new Godot.Vector3(0.2f,0.42f,0),sub-new Godot.Vector3(-0.2f,0.4f,0.1f),0.02f);break;
case 13:var pa=Godot.Basis.FromEuler(new Godot.Vector3(0,yaw,0),Godot.EulerOrder.Yxz)*Godot.Vector3.Right;
// The posts stand at -0.8 and 0.8 along pa, and each is grounded by _h.
foreach(float dz in new[]{-0.8f,0.8f}){var pst=c+pa*dz;pst.Y=_h(pst.X,pst.Z);
_c.Tube(pst-Godot.Vector3.Up*0.2f,pst+Godot.Vector3.Up*0.85f,0.04f,0.03f,Wood,5,true);
_c.Tube(pst+Godot.Vector3.Up*0.8f,pst+Godot.Vector3.Up*1+pa.Cross(Godot.Vector3.Up)*0.1f,0.025f,0.012f,Wood,4,true);
_c.Tube(pst+Godot.Vector3.Up*0.8f,pst+Godot.Vector3.Up*1-pa.Cross(Godot.Vector3.Up)*0.1f,0.025f,0.012f,Wood,4,true);}
// The bar at 0.88 rests between the fork tubes, which run from 0.8 to 1, and it extends to 1
// either side.
_c.Tube(c-pa*1+Godot.Vector3.Up*0.88f,c+pa*1+Godot.Vector3.Up*0.88f,0.02f,0.02f,Iron*2,5,true);
_c.Ball(c+Godot.Vector3.Up*0.88f,new Godot.Vector3(0.36f,0.34f,0.85f),new Godot.Color(0.42f,0.2f,0.1f),10,new Godot.Basis(Godot.Vector3.Up,yaw+Godot.Mathf.Pi/2),new Godot.Color(0.6f,0.3f,0.14f));
// Only i = -1 and i = 1 run, giving one mirrored piece on each side.
for(int i=-1;i<=1;i+=2)_c.Tube(c+pa*(i*0.3f)+Godot.Vector3.Up*0.8f,c+pa*(i*0.42f)+Godot.Vector3.Up*0.55f,0.05f,0.03f,new Godot.Color(0.45f,0.22f,0.1f),5,true);
_gl.Ball(c+Godot.Vector3.Up*0.06f,new Godot.Vector3(0.9f,0.1f,0.9f),new Godot.Color(1f,0.28f,0.04f),8);
// Six stones sit 60 degrees apart on a ring of radius 0.55.
for(int i=0;i<6;i++){float ang=i*6.2831855f/6;_c.Ball(c+new Godot.Vector3(Godot.Mathf.Cos(ang)*0.55f,0.06f,Godot.Mathf.Sin(ang)*0.55f),new Godot.Vector3(0.3f,0.22f,0.3f),Stone*V(0.5f,0.9f),6);}
Flame(c+Godot.Vector3.Up*0.05f,0.3f);break;
case 14:_c.Ball(c+Godot.Vector3.Up*0.1f,new Godot.Vector3(1.7f,0.7f,1.5f),new Godot.Color(0.2f,0.17f,0.1f),10);
for(int i=0;i<10;i++){var q=c+new Godot.Vector3(V(-0.7f,0.7f),V(0.2f,0.45f),V(-0.6f,0.6f));
// Pick(5) chooses one of five items, and value 4 reaches the skull default.
switch(Pick(5)){case 0:Stick(q,q+new Godot.Vector3(V(-0.3f,0.3f),0.1f,V(-0.3f,0.3f)),0.022f);break;
case 1:GoblinModel.Jug(_c,q,V(0.25f,0.4f),new Godot.Color(0.62f,0.33f,0.2f),new Godot.Basis(Godot.Vector3.Right,V(1f,2f))*new Godot.Basis(Godot.Vector3.Up,V(0,6)));break;
case 2:_c.Ball(q,new Godot.Vector3(0.1f,0.05f,0.3f),new Godot.Color(0.4f,0.46f,0.5f),6,new Godot.Basis(Godot.Vector3.Up,V(0,6)));break;
case 3:_c.Ball(q,new Godot.Vector3(0.3f,0.2f,0.3f),new Godot.Color(0.35f,0.4f,0.16f),6);break;
default:Skull(q,0.22f,new Godot.Basis(Godot.Vector3.Up,V(0,6))*new Godot.Basis(Godot.Vector3.Right,V(-1,1)));break;}}
Flies(c+Godot.Vector3.Up*0.8f,0.8f);break;
case 15:float r2=V(0.9f,1.6f);var hb2=new Godot.Basis(Godot.Vector3.Up,yaw);
_c.Ball(c+Godot.Vector3.Up*r2*0.3f,new Godot.Vector3(r2,r2*0.9f,r2*0.8f),Stone*V(0.8f,1.1f),10,hb2);
// The three layers sit at 0.37, 0.41 and 0.44 times r2 along hb2's z, each just in front of the
// last.
_c.Ball(c+Godot.Vector3.Up*r2*0.4f+hb2*new Godot.Vector3(0,0,r2*0.37f),new Godot.Vector3(r2*0.5f,r2*0.36f,r2*0.1f),new Godot.Color(0.85f,0.82f,0.7f),8,hb2);
_gl.Ball(c+Godot.Vector3.Up*r2*0.4f+hb2*new Godot.Vector3(0,0,r2*0.41f),new Godot.Vector3(r2*0.2f,r2*0.26f,r2*0.06f),new Godot.Color(0.9f,0.12f,0.08f),7,hb2);
_c.Ball(c+Godot.Vector3.Up*r2*0.4f+hb2*new Godot.Vector3(0,0,r2*0.44f),new Godot.Vector3(r2*0.05f,r2*0.18f,r2*0.04f),Dark,5,hb2);break;
case 16:_c.Lathe(new Godot.Transform3D(Godot.Basis.Identity,c),new(float,float)[]{(0.6f,-0.3f),(0.46f,0.2f),(0.44f,0.55f),(0,0.58f)},Wood*0.6f,Wood*1.4f,10,true,0.07f,4);
_c.Lathe(new Godot.Transform3D(Godot.Basis.Identity,c+new Godot.Vector3(0.1f,0.58f,0)),new(float,float)[]{(0.05f,0),(0.17f,0.08f),(0.16f,0.09f),(0.04f,0.03f)},Wood,Wood*1.5f);
_gl.Ball(c+new Godot.Vector3(0.1f,0.65f,0),new Godot.Vector3(0.26f,0.03f,0.26f),Slime*0.7f,6);
_c.Tube(c+new Godot.Vector3(-0.2f,0.58f,0.12f),c+new Godot.Vector3(-0.2f,0.76f,0.12f),0.055f,0.06f,Bone*0.8f,7,true);
// The two extra pieces sit 0.95 from p at headings yaw and yaw+2.4, and each is grounded by At at
// its own point.
for(int i=0;i<2;i++){float a2=yaw+i*2.4f;_c.Lathe(new Godot.Transform3D(Godot.Basis.Identity,At(p+Dir(a2)*0.95f)),new(float,float)[]{(0.3f,-0.2f),(0.24f,0.3f),(0,0.33f)},Wood*0.6f,Wood*1.3f,8,true,0.08f,3);}break;
case 17:_c.Lathe(new Godot.Transform3D(Godot.Basis.Identity,c),new(float,float)[]{(0.75f,-0.1f),(0.9f,0.45f),(0.84f,0.45f),(0.7f,0.05f)},Wood*0.7f,Wood*1.2f,14,true,0.02f,9);
_c.Torus(c+Godot.Vector3.Up*0.3f,0.86f,0.03f,Iron*1.5f,14,4);
// The flat disc sits at 0.36, just above the ring at 0.3.
_gl.Ball(c+Godot.Vector3.Up*0.36f,new Godot.Vector3(1.66f,0.05f,1.66f),new Godot.Color(0.33f,0.3f,0.1f),10);
Stick(c+new Godot.Vector3(0.2f,0.38f,0.1f),c+new Godot.Vector3(0.6f,0.62f,0.3f),0.03f);
_c.Ball(c+new Godot.Vector3(-0.3f,0.4f,-0.2f),new Godot.Vector3(0.3f,0.14f,0.3f),new Godot.Color(0.5f,0.3f,0.3f),6);break;
// The default makes 2+Pick(3) mushrooms, and each one's h sets both its stem width (h*0.25) and
// its height.
default:for(int i=0;i<2+Pick(3);i++){float h=V(0.18f,0.5f);
Shroom(At(p+new Godot.Vector2(V(-0.6f,0.6f),V(-0.6f,0.6f))),V(0.3f,1.1f),h*0.25f,h,CapCols[Pick(CapCols.Length)],false,-1);}break;}}}
