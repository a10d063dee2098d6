using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimBuildCamera;
using Xunit;

// Harmony patches and the stand-ins' statics are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A fresh stand-in world with the plugin loaded from its file by the example host,
    /// driven by the same typed commands; everything printed is kept for the assertions.</summary>
    internal sealed class Game : IDisposable
    {
        internal readonly Host Host;
        internal readonly List<string> Lines = new List<string>();
        internal readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "buildcamera-tests", Guid.NewGuid().ToString("N"));
        private readonly TextWriter _console = System.Console.Out;

        internal Game(Action before = null)
        {
            System.Console.SetOut(new Capture(Lines));
            before?.Invoke();
            Host = new Host(ConfigPath);
        }

        internal Player Player { get { return Host.World.Player; } }
        internal BuildCamera Plugin { get { return BuildCamera.Instance; } }
        internal Camera Camera { get { return Host.World.Camera.GetComponent<Camera>(); } }
        internal string ConfigFile { get { return Path.Combine(ConfigPath, "valheim.buildcamera.cfg"); } }

        /// <summary>Runs typed commands, one a line, and returns what they printed.</summary>
        internal string Type(params string[] commands)
        {
            int start = Lines.Count;
            foreach (string command in commands) Assert.True(Host.Execute(command), command);
            return string.Join("\n", Lines.Skip(start));
        }

        internal string Look() { return Type("look"); }

        public void Dispose()
        {
            Engine.Reset();
            Application.isBatchMode = false;
            System.Console.SetOut(_console);
            try { Directory.Delete(ConfigPath, true); } catch (IOException) { }
        }

        private sealed class Capture : StringWriter
        {
            private readonly List<string> _lines;
            internal Capture(List<string> lines) { _lines = lines; }
            public override void WriteLine(string value) { lock (_lines) _lines.Add(value); }
        }
    }
}
