/*
 * builds one of several inspection benches chosen by ZALTANIA_GOBLINS. Start defers Build, and
 * Build sends witch, scorpion/colony and snake specs to their own benches; everything else becomes
 * the goblin scene, either the line of figures or the generated city. Each bench makes a scene
 * with a sky colour, a sun and draped ground, then a CanvasLayer holding a GridContainer with one
 * camera per cell, and hooks SceneTree.ProcessFrame to animate its models every frame. The cameras
 * are placed with the same height functions that shape the ground, so a camera given as 1.7 up
 * stands at eye height on the drawn surface.
 */
using Godot;
namespace ZaltaNia {
// this is not the game. it is a window in the game, for looking at the figures one at a time, for as long as it takes.
// ZALTANIA_GOBLINS=city, line, towers, street, witch, snake, scorpion/colony, or X,Y,Z,LX,LY,LZ,[fov] (one camera of your own)
public static class GoblinStudio {
  /// <summary>
  /// read fresh on every use and null when the variable is unset; Build turns null into "city", but
  /// the line check further down compares this raw value.
  /// </summary>
  public static string Spec=>System.Environment.GetEnvironmentVariable("ZALTANIA_GOBLINS");
  // height on the city's own terrain: always read G from the built city, never repeat the formula
  static Vector3 G(float x,float z,float up)=>new(x,Ground(x,z)+up,z);
  /// <summary>
  /// a plan point's Y becomes world Z, and y is an absolute height, not one above the terrain.
  /// </summary>
  static Vector3 R(Vector2 p,float y)=>new(p.X,y,p.Y);
  // the witch's axes: along the avenue, then across it
  static Vector3 R(float ax,float ay,float y)=>new(-ay,y,ax);
  /// <summary>
  /// the same as G, but over the sand surface of the snake bench.
  /// </summary>
  static Vector3 SandAt(float x,float z,float up)=>new(x,Sand(x,z)+up,z);
  /// <summary>
  /// Build runs later as a deferred call, not inside the caller, so the root gets its new children
  /// outside whatever the caller is doing.
  /// </summary>
  public static void Start(SceneTree tree)=>Callable.From(()=>Build(tree)).CallDeferred();
  /// <summary>
  /// three waves summed, so the city ground never leaves the range of plus or minus 2.35.
  /// </summary>
  static float Ground(float x,float z)=>1.2f*Mathf.Sin(x*.045f)+.9f*Mathf.Cos(z*.06f+1)
    +.25f*Mathf.Sin(x*.3f+z*.2f);
  /// <summary>
  /// a plateau at 20, varying by at most 3, so between 17 and 23.
  /// </summary>
  static float Snowfield(float x,float z)=>20+1.5f*Mathf.Sin(x*.012f)+1.2f*Mathf.Cos(z*.015f+1)+.3f*Mathf.Sin(x*.07f+z*.05f);
  /// <summary>
  /// ripples of at most .21 either way, so the sand is nearly flat.
  /// </summary>
  static float Sand(float x,float z)=>.10f*Mathf.Sin(x*.9f)+.08f*Mathf.Cos(z*.7f+1)+.03f*Mathf.Sin(x*3.1f+z*2.3f);
  static void Build(SceneTree tree) {
    // the prefix checks come first, so "witch:..." or "snake:..." keep their arguments for their
    // own bench.
    string spec=Spec??"city";
    if(spec.StartsWith("witch")){WitchBench(tree,spec);return;}
    if(spec.StartsWith("scorpion")||spec.StartsWith("colony")){ScorpionStudio.Build(tree,spec);return;}
    if(spec.StartsWith("snake")){SnakeBench(tree,spec);return;}
    // only the presence of the variable matters, so any value turns night on.
    bool night=System.Environment.GetEnvironmentVariable("ZALTANIA_GOBLINS_NIGHT")!=null;
    var scene=new Node3D{Name="GoblinStudio"};
    tree.Root.AddChild(scene);
    scene.AddChild(new WorldEnvironment{Environment=new Godot.Environment{BackgroundMode=Godot.Environment.BGMode.Color,
      BackgroundColor=night?new Color(.02f,.03f,.06f):new Color(.52f,.62f,.74f),
      AmbientLightSource=Godot.Environment.AmbientSource.Color,AmbientLightColor=night?new Color(.25f,.3f,.5f):new Color(.8f,.86f,1),
      AmbientLightEnergy=night?.25f:.6f,TonemapMode=Godot.Environment.ToneMapper.Aces,TonemapWhite=6}});
    // at night the sun is nearly off and casts no shadows, and the ambient colour carries the
    // scene.
    scene.AddChild(new DirectionalLight3D{Rotation=new(Mathf.DegToRad(-48),Mathf.DegToRad(-35),0),
      LightEnergy=night?.06f:1.25f,ShadowEnabled=!night});
    // the ground, in shades of brown
    var ground=new Clay{Grain=.05f};
    // given the same Ground function that G reads, so the mesh and the cameras agree.
    ground.Drape(0,0,140,Ground,new Color(.22f,.17f,.11f),0,72,60,0,new Color(.25f,.33f,.14f));
    scene.AddChild(new MeshInstance3D{Mesh=ground.Mesh()});
    // three columns, so the usual six views make two rows.
    var grid=new GridContainer{Columns=3};
    grid.SetAnchorsPreset(Control.LayoutPreset.FullRect);grid.AddThemeConstantOverride("h_separation",2);grid.AddThemeConstantOverride("v_separation",2);
    var cl=new CanvasLayer();tree.Root.AddChild(cl);cl.AddChild(grid);
    // every path past the ProcessFrame hookup assigns tick before Build returns, so it is set
    // before the first frame calls it.
    System.Action<double,float> tick=null;
    // one viewport per view, with its name in the corner
    void View(string name,Vector3 from,Vector3 at,float fov) {
      var svc=new SubViewportContainer{Stretch=true,SizeFlagsHorizontal=Control.SizeFlags.ExpandFill,SizeFlagsVertical=Control.SizeFlags.ExpandFill};
      var vp=new SubViewport{RenderTargetUpdateMode=SubViewport.UpdateMode.Always,Msaa3D=Viewport.Msaa.Msaa2X};
      svc.AddChild(vp);
      var c=new Camera3D{Fov=fov,Near=.05f,Far=600,Current=true};
      vp.AddChild(c);
      // from and at must not lie on one vertical line, or looking at the target with Up as the up
      // vector has no defined roll.
      c.LookAtFromPosition(from,at,Vector3.Up);
      var lab=Ui.Lbl(name,16,new Color(1,1,.6f));
      lab.Position=new(8,4);svc.AddChild(lab);
      grid.AddChild(svc);
    }
    // stops calling tick once the scene is freed or has left the tree; the time is in seconds
    // since the engine started.
    void RunView() {
      if(!GodotObject.IsInstanceValid(scene)||!scene.IsInsideTree())return;
      tick(Time.GetTicksMsec()/1000.0,(float)scene.GetProcessDeltaTime());
    }
    tree.ProcessFrame+=RunView;
    // every goblin in a line, and what each is carrying, for checking the bits that move and stick out
    if(Spec=="line"){
      // one figure per GoblinCarry value, in declaration order.
      var carries=(GoblinCarry[])System.Enum.GetValues(typeof(GoblinCarry));
      var ms=new GoblinModel[carries.Length];
      // a ladle means mixing and drumsticks mean dancing; every other carry stands.
      for(int i=0;i<carries.Length;i++){ms[i]=new GoblinModel(i,i%6,carries[i],1,i){
        Act=carries[i]==GoblinCarry.Ladle?GoblinAct.Stir:carries[i]==GoblinCarry.Drumsticks?GoblinAct.Drum:GoblinAct.Stand};
        // six to a row, with integer division picking the row. For example, i=7 lands in column 1
        // at x=(1-2.5)*1.1=-1.65 and in row 1 at z=-1.6.
        scene.AddChild(ms[i].Root);ms[i].Root.Position=G((i%6-2.5f)*1.1f,i/6*-1.6f,0);ms[i].Root.Rotation=new(0,Mathf.Pi+.5f,0);}
      var sit=new GoblinModel(1,5,GoblinCarry.None,1.5f,0){Act=GoblinAct.Sit};
      var sleep=new GoblinModel(2,0,GoblinCarry.None,1,0){Act=GoblinAct.Sleep};
      scene.AddChild(sit.Root);scene.AddChild(sleep.Root);
      sit.Root.Position=G(4.2f,0,0);sit.Root.Rotation=new(0,Mathf.Pi+.5f,0);
      sleep.Root.Position=G(4.4f,-2,0);
      // only standing figures get 1.2 as the third argument; the others, and the sitter and
      // sleeper, get 0.
      tick=(now,dt)=>{foreach(var m in ms)m.Animate((float)now,dt,m.Act==GoblinAct.Stand?1.2f:0);sit.Animate((float)now,dt,0);sleep.Animate((float)now,dt,0);};
      // three rows at z=0, -1.6 and -3.2, matching the placement above. Each row gets a left and a
      // right camera 2.6 in front of it and pushed .6 outward, so six cells fill the grid.
      for(int i=0;i<3;i++){
        View($"row {i} left",  G(-1.4f,i*-1.6f+2.6f,.75f)+new Vector3(-.6f,0,0), G(-1.4f,i*-1.6f,.5f),38);
        View($"row {i} right", G(1.9f,i*-1.6f+2.6f,.75f)+new Vector3(.6f,0,0),  G(1.9f,i*-1.6f,.5f),38);
      }
      return;
    }
    Vector2 wind=new(0,1);
    // a fixed seed, so the same city is built on every run.
    var city=new GoblinCity(1337,Ground,wind);
    var shots=new Node3D();scene.AddChild(shots);
    ulong t0=Time.GetTicksMsec();
    city.BuildLooks(shots);
    // walks every MeshInstance3D below shots, recursively, and counts index entries divided by
    // three for each surface.
    int tris=0;foreach(var mi in shots.FindChildren("*","MeshInstance3D",true,false)){
      var msh=((MeshInstance3D)mi).Mesh;
      for(int s=0;msh!=null && s<msh.GetSurfaceCount();s++) tris+=(int)(msh.SurfaceGetArrays(s)[(int)Mesh.ArrayType.Index].AsInt32Array().Length/3);}
    int triPots=0;
    // counts only the direct children of shots, so it leaves out meshes nested deeper, unlike the
    // total above.
    foreach(var n in shots.GetChildren()){var msh=(n as MeshInstance3D)?.Mesh;for(int s=0;msh!=null && s<msh.GetSurfaceCount();s++)triPots+=(int)msh.SurfaceGetArrays(s)[(int)Mesh.ArrayType.Index].AsInt32Array().Length/3;}
    Game.Log($"GOBLINS city alone {triPots} triangles");
    Game.Log($"GOBLINS built in {Time.GetTicksMsec()-t0} ms: {city.Huts.Count} huts, {city.Pots.Count} pots, "+
      $"{shots.GetChildCount()} nodes, {tris} triangles in all mesh nodes");
    tick=(now,dt)=>city.Tick(now,dt,null);
    // six or more comma parts mean a camera of your own. For example, "0,30,80,0,5,0,60" puts the
    // camera at (0,30,80) looking at (0,5,0) with a fov of 60.
    var a=spec.Split(',');
    if(a.Length>=6){ // one camera of your own: one window filling the screen, for that camera to be studied properly
      grid.Columns=1;
      // InvariantCulture, so decimals use a dot on any locale; a part that is not a number throws.
      float Df(int i)=>float.Parse(a[i],System.Globalization.CultureInfo.InvariantCulture);
      float fov=a.Length>6?Df(6):70;
      View(spec,new Vector3(Df(0),Df(1),Df(2)),new Vector3(Df(3),Df(4),Df(5)),fov);return;
    }
    // the first tower, from its door, from inside, from a deck and along a bridge: how the terraces read
    if(spec=="towers"){
      // u is the tower's facing as a unit vector, and y is the height of level 0.
      var w=city.Towers[0];Vector2 u=new(Mathf.Cos(w.Yaw),Mathf.Sin(w.Yaw));float y=city.LevelY(0);
      // 17 out along the facing, at eye height on the terrain, looking at a point 9 above the
      // tower's own ground.
      View("the chief's door",G(w.P.X+u.X*17,w.P.Y+u.Y*17,1.7f),R(w.P, w.Ground+9),80);
      View("inside, looking up the stair",R(w.P+u*3.6f,w.Ground+1.7f),R(w.P-u*2.5f,w.Ground+7),85);
      // two points 1.2 radians apart on a circle 2.4 beyond the tower's radius, so the camera
      // looks along the curve of the deck.
      View("on the first deck",R(w.P+u.Rotated(1.2f)*(w.R+2.4f),y+1.7f),R(w.P+u.Rotated(2.4f)*(w.R+2.4f),y+1.5f),85);
      // the bridge views are made only when a bridge exists, and both use that bridge's own level.
      if(city.Bridges.Count>0){var b=city.Bridges[0];int lv=b.Id;var p=b.A;var q=b.B;
        var n=(q-p).Normalized();View("along a bridge",R(p-n*1.5f,city.LevelY(lv)+1.7f),R(q, city.LevelY(lv)+1.2f),80);
        // (-n.Y,n.X) is perpendicular to the bridge, so this stands 14 off its middle, 4 above the
        // deck.
        View("a bridge from the side",R((p+q)*.5f+new Vector2(-n.Y,n.X)*14,city.LevelY(lv)+4),R((p+q)*.5f,city.LevelY(lv)),70);}
      View("from the top deck",R(w.P-u*(w.R+2.6f),city.LevelY(4)+1.7f),new(60,8,60),80);
      return;
    }
    // down the streets, looking along them, and one pot close
    if(spec=="street"){
      // needs at least four huts and at least one pot; the pot index is clamped to the last pot
      // when there are fewer than four.
      var h0=city.Huts[3];var pt=city.Pots[Mathf.Min(3,city.Pots.Count-1)];var pp=pt.P;
      // 9 out along the hut's yaw, looking back at it.
      View("a hut",G(h0.P.X+Mathf.Cos(h0.Yaw)*9,h0.P.Y+Mathf.Sin(h0.Yaw)*9,1.7f),G(h0.P.X,h0.P.Y,2.6f),60);
      View("a pot",G(pp.X+2.6f,pp.Y+2.2f,1.6f),G(pp.X,pp.Y,.7f),55);
      View("the great pot",G(7,9,1.7f),G(0,0,2.4f),70);
      View("lane two",G(23.5f,0,1.7f),G(18,16,1.6f),75);
      View("the hall",G(-5,3,1.7f),G(-18,0,4),70);
      View("outer lane",G(0,-47.5f,1.7f),G(20,-43,2),75);
      return;
    }
    // absolute heights for the high views, which do not follow the terrain.
    View("from the air",new(0,210,150),new(0,8,5),50);
    View("coming up to the gate",G(0,124,1.7f),G(-6,60,16),70);
    View("the skyline",new(150,14,110),new(0,22,0),55);
    View("the middle",G(10,14,1.7f),new(-19.5f,22,0),80);
    View("over the wall",new(84,30,40),new(0,12,0),60);
    View("ring lane",G(-27,30,1.7f),G(-24,5,9),80);
  }
  // the witch's own window: her city on the snowfield, from the gate up to the throne
  static void WitchBench(SceneTree tree,string spec) {
    // this G hides the class's G, so in this bench G means the snowfield.
    Vector3 G(float x,float z,float up)=>new(x,Snowfield(x,z)+up,z);
    // the same axes as R(ax,ay,y), but with the height taken over the snowfield.
    Vector3 Gd(float ax,float ay,float up)=>G(-ay,ax,up); // along the avenue, then across it
    bool night=System.Environment.GetEnvironmentVariable("ZALTANIA_GOBLINS_NIGHT")!=null;
    var scene=new Node3D{Name="WitchStudio"};
    tree.Root.AddChild(scene);
    scene.AddChild(new WorldEnvironment{Environment=new Godot.Environment{BackgroundMode=Godot.Environment.BGMode.Color,
      BackgroundColor=night?new Color(.02f,.03f,.07f):new Color(.6f,.7f,.82f),
      AmbientLightSource=Godot.Environment.AmbientSource.Color,AmbientLightColor=night?new Color(.25f,.3f,.5f):new Color(.8f,.86f,1f),
      AmbientLightEnergy=night?.25f:.6f,TonemapMode=Godot.Environment.ToneMapper.Aces,TonemapWhite=6}});
    scene.AddChild(new DirectionalLight3D{Rotation=new(Mathf.DegToRad(-42),Mathf.DegToRad(150),0),
      LightEnergy=night?.06f:1.2f,ShadowEnabled=!night});
    var ground=new Clay{Grain=.02f}; ground.Drape(0,0,420,Snowfield,new Color(.9f,.92f,.96f),0,96,90,0,null);
    scene.AddChild(new MeshInstance3D{Mesh=ground.Mesh()});
    var city=new WitchCity(1337,Snowfield,new(0,1));
    var shots=new Node3D();scene.AddChild(shots);
    ulong t0=Time.GetTicksMsec();city.BuildLooks(shots);
    // BuildLooks and Finish are timed apart, and the log reports the second time as the statues.
    // Hold stays null when the variable is unset.
    ulong t1=Time.GetTicksMsec();city.Finish();city.Hold=System.Environment.GetEnvironmentVariable("ZALTANIA_WITCH_HOLD");
    Game.Log("WITCH PATHS:\n"+city.Verify());
    int tris=0,nodes=0;foreach(var mi in shots.FindChildren("*","MeshInstance3D",true,false)){var msh=((MeshInstance3D)mi).Mesh;nodes++;
      for(int s=0;msh!=null && s<msh.GetSurfaceCount();s++) tris+=(int)(msh.SurfaceGetArrays(s)[(int)Mesh.ArrayType.Index].AsInt32Array().Length/3);}
    Game.Log($"WITCH built in {t1-t0} ms + {Time.GetTicksMsec()-t1} ms for the statues: {city.Statues.Count} statues, {nodes} mesh nodes, {tris} triangles");
    var grid=new GridContainer{Columns=3};
    grid.SetAnchorsPreset(Control.LayoutPreset.FullRect);
    var cl=new CanvasLayer();tree.Root.AddChild(cl);cl.AddChild(grid);
    // copied once, after Finish has run.
    float TerraceY=city.TerraceY;
    // eye is the viewer passed to Tick unless a chosen camera sets cam0; you stays null unless
    // given.
    Vector3 eye=G(4,-40,1.7f);Vector3? you=null;Vector3? cam0=null;
    string cy=System.Environment.GetEnvironmentVariable("ZALTANIA_WITCH_YOU");
    // the position is used only when the value has exactly three comma parts.
    if(cy!=null){var p=cy.Split(',');if(p!=null&&p.Length==3)you=new Vector3(float.Parse(p[0],System.Globalization.CultureInfo.InvariantCulture),float.Parse(p[1],System.Globalization.CultureInfo.InvariantCulture),float.Parse(p[2],System.Globalization.CultureInfo.InvariantCulture));}
    // only the text after the first colon is used, and with no colon the default views follow.
    var a=spec.Contains(':')?spec.Split(':')[1].Split(','):new string[0];
    float Df(int i)=>float.Parse(a[i],System.Globalization.CultureInfo.InvariantCulture);
    void View(string name,Vector3 from,Vector3 at,float fov) {
      var svc=new SubViewportContainer{Stretch=true,SizeFlagsHorizontal=Control.SizeFlags.ExpandFill,SizeFlagsVertical=Control.SizeFlags.ExpandFill};
      var vp=new SubViewport{RenderTargetUpdateMode=SubViewport.UpdateMode.Always,Msaa3D=Viewport.Msaa.Msaa2X};
      svc.AddChild(vp);
      var c=new Camera3D{Fov=fov,Near=.05f,Far=2500,Current=true};
      vp.AddChild(c);
      c.LookAtFromPosition(from,at,Vector3.Up);
      var lab=Ui.Lbl(name,16,new Color(1,1,.3f));lab.Position=new(8,4);svc.AddChild(lab);
      grid.AddChild(svc);
    }
    // cam0 keeps the chosen camera's position, so Tick is told where the viewer really stands.
    if(a.Length>=6){
      grid.Columns=1;cam0=new Vector3(Df(0),Df(1),Df(2));
      View(spec,new Vector3(Df(0),Df(1),Df(2)),new Vector3(Df(3),Df(4),Df(5)),a.Length>6?Df(6):70);
    }
    else if(a.Length==1&&a[0].StartsWith("@")){ // named views, one or two to a row
      // 6.4 in from the tower's centre toward x=0, at eye height, 3.4 below its top.
      float ac=city.CourtY;var tw0=city.Towers[0];var inTower=new Vector3(tw0.P.X+(tw0.P.X>0?-6.4f:6.4f),tw0.Top-3.4f+1.7f,tw0.P.Y);
      // each entry is (from, at, fov); most heights are measured from the city's own levels rather
      // than the snow.
      var c=new System.Collections.Generic.Dictionary<string,(Vector3,Vector3,float)>{["gate"]=(Gd(215,2,1.7f),Gd(120,0,22),70f),["avenue"]=(Gd(150,3,1.7f),R(25,0, ac+12),70f),
        ["court"]=(R(75,-6, ac+1.7f),R(-60,0, TerraceY+6),75f),["stair"]=(R(-38,5, ac+1.7f),R(-75,0, TerraceY+3),75f),["wolfsit"]=(R(-45.5f,-5.5f, ac+1.7f),R(-50.3f,-10, ac+2.2f),55f),
        ["terrace"]=(R(-74,7, TerraceY+1.7f),R(-103,0, TerraceY+3.5f),75f),["witch"]=(R(-90.3f,.9f,TerraceY+1.9f),R(-94.5f,0,TerraceY+1.5f),45f),
        ["face"]=(R(-93.1f,.35f, TerraceY+2.12f),R(-94.5f,0, TerraceY+2.06f),35f),["handl"]=(R(-93.2f,1.2f, TerraceY+1.7f),R(-94.6f,.45f, TerraceY+1.5f),35f),
        ["handr"]=(R(-93.2f,-1.2f, TerraceY+1.7f),R(-94.6f,-.45f, TerraceY+1.5f),35f),["throneside"]=(R(-100.2f,4.2f, TerraceY+2),R(-102,0, TerraceY+1.7f),55f),
        ["cast"]=(R(-67,3.5f, TerraceY+1.7f),R(-72.3f,0, TerraceY+2.6f),60f),["throne"]=(R(-95,2.5f, TerraceY+1.9f),R(-101.5f,0, TerraceY+1.7f),50f),
        ["vault"]=(R(-73.5f,-20.5f, ac+1.7f),R(-92,0, ac+2.6f),75f),["hoard"]=(R(-97,14, ac+1.7f),R(-104,22, ac+.8f),65f),
        ["garden"]=(Gd(76,110,1.7f),R(45,112, city.PondY+2),70f),["rose"]=(R(48.2f,112.6f, city.PondY+2),R(45,112, city.PondY+1.6f),45f),
        ["kennel"]=(Gd(49,-103,1.7f),R(45,-130, city.YardY+1.4f),70f),["sleigh"]=(Gd(89,-93,1.7f),Gd(82,-98,1.2f),60f),
        ["wolves"]=(Gd(95,22,1.7f),Gd(101.5f,0,1),60f),["tower"]=(inTower,R(25,0, ac),80f),["bridge"]=(R(-90,33, TerraceY+1.7f),R(-90,62, TerraceY+6),75f),
        ["wall"]=(new Vector3(-80,city.WallY+1.7f,148),R(-60,0, TerraceY+20),75f),["air"]=(new Vector3(120,150,290),new Vector3(0,25,-20),55f),
        ["side"]=(new Vector3(240,45,20),new Vector3(0,40,-50),55f)};
      // a single view fills the screen, and any more go two to a row.
      var parts=a[0].Substring(1).Split('+');grid.Columns=parts.Length==1?1:2;
      foreach(var part in parts){var v=c[part];cam0=v.Item1;View(part,v.Item1,v.Item2,v.Item3);}
    }
    else{
      View("from the air",new(0,330,300),new(0,20,-30),55);
      View("coming up to the gate",G(0,215,1.7f),G(0,100,40),70);
      View("the avenue",G(0,120,1.7f),G(0,0,30),75);
      View("the court",G(6,62,1.7f),G(0,-20,22),80);
      View("before the stair",G(3,-22,1.7f),new(0, TerraceY+8,-80),80);
      View("over the wall",new(190,60,120),new(0,40,-60),60);
    }
    // the viewer passed is cam0 when a camera was chosen, or otherwise the default eye.
    tree.ProcessFrame+=()=>{
      if(!GodotObject.IsInstanceValid(scene)||!scene.IsInsideTree())return;
      city.Tick(Time.GetTicksMsec()/1000.0,(float)scene.GetProcessDeltaTime(),cam0??eye,you);
    };
  }
  // the snake, five at once on the sand: coiled, stirring, rattling then striking, pulling round a circle, crawling then dead
  static void SnakeBench(SceneTree tree,string spec) {
    var scene=new Node3D{Name="SnakeStudio"};
    tree.Root.AddChild(scene);
    scene.AddChild(new WorldEnvironment { Environment=new Godot.Environment{ BackgroundMode=Godot.Environment.BGMode.Color,
      BackgroundColor=new Color(.56f,.68f,.84f),AmbientLightSource=Godot.Environment.AmbientSource.Color,AmbientLightColor=new Color(.9f,.9f,1),
      AmbientLightEnergy=.6f,TonemapMode=Godot.Environment.ToneMapper.Aces,TonemapWhite=6 } });
    scene.AddChild(new DirectionalLight3D{Rotation=new(Mathf.DegToRad(-50),Mathf.DegToRad(-40),0),LightEnergy=1.3f,ShadowEnabled=true});
    var ground=new Clay{Grain=.04f};
    // a radius of 30, much smaller than the snowfield's 420.
    ground.Drape(0,0,30,Sand,new Color(.74f,.6f,.4f),0,96,110,0,null); // sand, not snow
    scene.AddChild(new MeshInstance3D{Mesh=ground.Mesh()});
    var grid = new GridContainer{Columns=3};
    grid.SetAnchorsPreset(Control.LayoutPreset.FullRect);
    var cl=new CanvasLayer();tree.Root.AddChild(cl);cl.AddChild(grid);
    var m=new SnakeModel[5];
    for(int i=0;i<m.Length;i++){m[i]=new SnakeModel(i+1);scene.AddChild(m[i].Root);}
    // the same colon format as the witch bench.
    var a=spec.Contains(':')?spec.Split(':')[1].Split(','):new string[0];
    void View(string name,Vector3 from,Vector3 at,float fov) {
      var svc=new SubViewportContainer{Stretch=true,SizeFlagsHorizontal=Control.SizeFlags.ExpandFill,SizeFlagsVertical=Control.SizeFlags.ExpandFill};
      var vp=new SubViewport{RenderTargetUpdateMode=SubViewport.UpdateMode.Always,Msaa3D=Viewport.Msaa.Msaa2X};
      svc.AddChild(vp);
      // a near plane of .02 keeps the head close-ups from clipping.
      var c=new Camera3D{Fov=fov,Near=.02f,Far=200,Current=true};
      vp.AddChild(c);
      c.LookAtFromPosition(from,at,Vector3.Up);
      var lab=Ui.Lbl(name,16,new Color(.1f,.1f,.1f));lab.Position=new(8,4);svc.AddChild(lab);
      grid.AddChild(svc);
    }
    if(a.Length>=6){ // one camera of your own, filling the screen, same format as goblins f and witch f
      grid.Columns=1;
      float Df(int i)=>float.Parse(a[i],System.Globalization.CultureInfo.InvariantCulture);
      View(spec,new Vector3(Df(0),Df(1),Df(2)),new Vector3(Df(3),Df(4),Df(5)),a.Length>6?Df(6):50);}
    else{
      // the views aim at the spots the snakes are driven to below: the coil at (0,0), the stirring
      // snake at (4,0), the striker at (8,0), the circle about (0,8) and the crawl from (5,8).
      View("coiled",SandAt(.75f, 1.5f, .8f), SandAt(0,0,.08f),42);
      View("rattling",SandAt(5.35f,-1.5f, .65f), SandAt(4,-.08f, .22f),42);
      View("its head",SandAt(4.3f,-.84f, .60f), SandAt(4,-.3f, .44f),30);
      View("the strike",SandAt(8.8f,-1.9f, .50f),SandAt(8,-1,.30f),40);
      View("crawling",SandAt(.3f,11.6f,3),SandAt(0,8,0),62);
      View("dead",   SandAt(5.9f, 9.8f,1.2f),SandAt(5,8,0),50);
    }
    // t counts from the bench's start, so the timed switches below happen once after launch.
    double t0=Time.GetTicksMsec()/1000.0;
    tree.ProcessFrame += () => {
      if(!GodotObject.IsInstanceValid(scene)||!scene.IsInsideTree())return;
      float dt=(float)scene.GetProcessDeltaTime();
      float t=(float)(Time.GetTicksMsec()/1000.0-t0);
      // the step is never above .05, so each frame advances the snakes by at most a twentieth of
      // a second.
      dt=Mathf.Min(dt,.05f);
      m[0].Update(dt,Snakes.Mood.Coil,SandAt(0,0,0),0,Sand);
      m[1].Update(dt,Snakes.Mood.Rattle,SandAt(4,0,0),0,Sand);
      // rattles for the first .6 seconds, then strikes from then on.
      m[2].Update(dt,t<.6f?Snakes.Mood.Rattle:Snakes.Mood.Strike,SandAt(8,0,0),0,Sand);
      // round a circle of radius 1.6 about (0,8), in forty small steps per frame
      float B=0f;
      for(int i=0;i<40;i++){
        // steps from t-dt up to t, so the last step gives B=t*.5625.
        B=(t-dt+dt*(i+1)/40f)*.9f/1.6f;
        var z=SandAt(Mathf.Sin(B)*1.6f,8-Mathf.Cos(B)*1.6f,0);
        // each small step gets a fortieth of the frame, with a heading that turns as the angle
        // grows.
        m[3].Update(dt/40,Snakes.Mood.Crawl,z,-B-Mathf.Pi/2,Sand);}
      // grows to 1.44 at t=1.2, then holds, so the body moves from (5,8) to (5.72,7.568) and stays
      // there, dead.
      float drop=Mathf.Min(t,1.2f)*1.2f;
      m[4].Update(dt,t<1.2f?Snakes.Mood.Crawl:Snakes.Mood.Dead,SandAt(5+drop*.5f, 8-drop*.3f ,0),0,Sand);
    };
  }
}
}
