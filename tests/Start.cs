using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Tests
{
    /// <summary>Runs the built start (example/) on a script in a working folder of its own, as a user runs it.</summary>
    internal sealed class Start
    {
        public readonly string Dir;
        public string Out { get; private set; } = "";

        public Start(string dir = null)
        {
            Dir = dir ?? Directory.CreateTempSubdirectory("cfcg-").FullName;
        }

        static string HostDll()
        {
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // Built with --artifacts-path: <artifacts>/bin/Tests/<config> -> <artifacts>/bin/Host/<config>/Host.dll
            string artifacts = Path.Combine(bin.Parent.Parent.FullName, "Host", bin.Name, "Host.dll");
            if (File.Exists(artifacts)) return artifacts;
            // tests/bin/<Configuration>/net10.0 -> example/bin/<Configuration>/net10.0/Host.dll
            string framework = bin.Name, configuration = bin.Parent.Name;
            return Path.Combine(bin.Parent.Parent.Parent.Parent.FullName, "example", "bin", configuration, framework, "Host.dll");
        }

        public string Cfg => Path.Combine(Dir, "BepInEx", "config", "craftfromcontainergroups.cfg");
        public string Log => Path.Combine(Dir, "BepInEx", "LogOutput.log");

        /// <summary>Plays a script from tests/scripts (or the given text) and returns what the host printed.</summary>
        public string Run(string scriptName = null, string text = null)
        {
            string script = Path.Combine(Dir, "script.txt");
            File.WriteAllText(script, text ?? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "scripts", scriptName)));
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(HostDll());
            psi.ArgumentList.Add(script);
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            Out = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Out += err.Result;
            return Out;
        }

        /// <summary>The printed lines that contain all of the given parts.</summary>
        public string[] Lines(params string[] parts) =>
            Out.Split('\n').Where(l => parts.All(l.Contains)).Select(l => l.TrimEnd('\r')).ToArray();
    }
}
