using System.IO;
using Godot;
using Godot.Collections;

namespace ZaltaNia
{
    /// <summary>
    /// Drives reviewable artefacts without a human there: a course of screenshots at given
    /// instants, then quits. Lives in the real binary so what is reviewed is the shipped client.
    /// </summary>
    public partial class ScreenshotRunner : Node
    {
        private readonly string _dir;
        private readonly float[] _times;
        private int _next;
        private float _t;

        public ScreenshotRunner(string dir, float[] times)
        {
            _dir = dir;
            _times = times;
            ProcessMode = ProcessModeEnum.Always;
        }

        public override void _Ready()
        {
            Directory.CreateDirectory(_dir);
        }

        public override void _Process(double delta)
        {
            _t += (float)delta;
            if (_next >= _times.Length)
            {
                Scenes.Quit(0);
                return;
            }
            if (_t >= _times[_next])
            {
                var img = GetViewport().GetTexture().GetImage();
                var path = Path.Combine(_dir, $"shot_{_next + 1}_{_t:0}s.png");
                img.SavePng(path);
                Game.Log("Screenshot saved: " + path);
                _next++;
            }
        }
    }
}
