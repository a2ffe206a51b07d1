// The start: a console program that does the host's part and no more. It loads the plug-in as
// BepInEx does, runs the engine stand-in's frames and plays the player from a script of commands
// (a file named on the command line, or stdin), printing what happens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Host
{
    /// <summary>Marks a static method `void M(string[] args)` as the script command of that name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class CommandAttribute : Attribute
    {
        public readonly string Name;
        public CommandAttribute(string name) { Name = name; }
    }

    /// <summary>A command the host can't do; the message says why and the script goes on.</summary>
    internal sealed class HostError : Exception
    {
        public HostError(string message) : base(message) { }
    }

    internal static class Host
    {
        /// <summary>One frame is a tenth of a second of game time.</summary>
        public const float FrameTime = 0.1f;

        /// <summary>The host's own handles for what it made, by name.</summary>
        public static readonly Dictionary<string, GameObject> Named = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Run when the script ends, before the host exits (the world saves here).</summary>
        public static event Action Exiting;

        static Assembly PluginAssembly;

        static readonly Dictionary<string, MethodInfo> Commands = new(StringComparer.OrdinalIgnoreCase);

        static int Main(string[] args)
        {
            foreach (var m in typeof(Host).Assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                if (m.GetCustomAttribute<CommandAttribute>() is { } c) Commands[c.Name] = m;
            TextReader script = args.Length > 0 ? new StreamReader(args[0]) : System.Console.In;
            var lines = new List<string>();
            for (string line; (line = script.ReadLine()) != null;) lines.Add(line);
            // `mods` comes before anything else, so the other mods load before the plug-in looks for them.
            foreach (string line in lines.Where(l => Words(l) is ["mods", ..]))
                Run(line);
            LoadPlugin();
            Frames(FrameTime);
            foreach (string line in lines.Where(l => Words(l) is not ["mods", ..]))
                Run(line);
            Frames(FrameTime);
            Exiting?.Invoke();
            return 0;
        }

        static string[] Words(string line)
        {
            // `#` starts a comment, but not `#N` (a drawn item's number, for `click`).
            var hash = System.Text.RegularExpressions.Regex.Match(line, @"#(?!\d)");
            if (hash.Success) line = line.Substring(0, hash.Index);
            return line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        static void Run(string line)
        {
            string[] words = Words(line);
            if (words.Length == 0) return;
            Say("> " + string.Join(" ", words));
            try
            {
                if (!Commands.TryGetValue(words[0], out MethodInfo m)) throw new HostError("no command " + words[0]);
                m.Invoke(null, new object[] { words.Skip(1).ToArray() });
            }
            catch (TargetInvocationException e) when (e.InnerException is HostError h) { Say("can't: " + h.Message); }
            catch (HostError h) { Say("can't: " + h.Message); }
            catch (TargetInvocationException e) { Say("can't: " + e.InnerException); }
        }

        /// <summary>What BepInEx does at game start: the chain loader finds the plug-in in its folder and adds it to a GameObject.</summary>
        static void LoadPlugin()
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "plugins");
            PluginAssembly = Assembly.LoadFrom(Path.Combine(dir, "CraftFromContainerGroups.dll"));
            BepInEx.Bootstrap.Chainloader.Start(new[] { PluginAssembly });
        }

        public static void Say(string line) => System.Console.WriteLine(line);

        /// <summary>Runs frames for that many seconds of game time (at least one frame).</summary>
        public static void Frames(float seconds)
        {
            int n = Math.Max(1, (int)Math.Round(seconds / FrameTime));
            for (int i = 0; i < n; i++) Engine.Frame(FrameTime);
        }

        public static GameObject Get(string name) =>
            Named.TryGetValue(name, out GameObject go) && go != null ? go : throw new HostError("nothing named " + name);

        public static T Get<T>(string name) where T : Component =>
            Get(name).GetComponentInChildren<T>() ?? throw new HostError(name + " is no " + typeof(T).Name);

        public static float Num(string s) =>
            float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f)
                ? f : throw new HostError("not a number: " + s);

        /// <summary>`at X Z` at words[i..]: a point on the ground.</summary>
        public static Vector3 At(string[] words, int i) =>
            i + 2 < words.Length && words[i] == "at" ? new Vector3(Num(words[i + 1]), 0f, Num(words[i + 2]))
                : throw new HostError("expected: at X Z");

        // ---- the player's hands on the engine ----

        [Command("wait")]
        static void Wait(string[] a) => Frames(Num(a[0]));

        [Command("key")]
        static void Key(string[] a)
        {
            if (!Enum.TryParse(a[0], true, out KeyCode key)) throw new HostError("no key " + a[0]);
            Engine.PressKey(key, a.Length > 1 && a[1] == "shift");
            Frames(FrameTime);
        }

        [Command("click")]
        static void Click(string[] a)
        {
            string text = string.Join(" ", a);
            if (!Engine.Click(text)) throw new HostError("nothing on screen reads " + text);
            Frames(FrameTime);
        }

        [Command("type")]
        static void Type(string[] a)
        {
            Engine.Type(string.Join(" ", a));
            Frames(FrameTime);
        }

        [Command("screen")]
        static void Screen(string[] a)
        {
            // Numbered, so `click #N` reaches a control with no text; a disabled or faded one is greyed.
            for (int i = 0; i < Engine.Drawn.Count; i++)
                Say($"  #{i} [{Engine.Drawn[i].Kind}] {Engine.Drawn[i].Text}" + (Engine.Drawn[i].Color.a < 0.99f ? " (greyed)" : ""));
        }

        [Command("objects")]
        static void Objects(string[] a)
        {
            // What the plug-in made: objects that its code created, itself or through the game, with where they are and how they look.
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>())
            {
                if (go.MadeBy.FirstOrDefault(a => a != typeof(Player).Assembly) != PluginAssembly) continue;
                string look = go.GetComponent<Renderer>()?.material is Material m ? " " + m.color : "";
                if (go.GetComponent<LineRenderer>() is LineRenderer line)
                    look = $" line {line.GetPosition(0)} -> {line.GetPosition(line.positionCount - 1)}" + look;
                Say($"  {go.name}{(go.activeInHierarchy ? "" : " (hidden)")} at {go.transform.position}{look}");
            }
        }
    }
}
