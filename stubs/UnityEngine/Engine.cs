// Stand-in for the Unity engine: the player loop. Not part of Unity's API: Engine is this
// stand-in's own entry point, through which the host runs frames and plays mouse and keyboard.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Engine
    {
        // What one Repaint drew: a label, button, field, box, texture or toggle, with its text (a
        // texture's name) and where it is on the screen.
        public sealed class DrawnItem
        {
            internal DrawnItem(string kind, string text, Rect rect, Color color, string name)
            {
                Kind = kind;
                Text = text;
                Rect = rect;
                Color = color;
                Name = name;
            }

            public string Kind { get; }
            public string Text { get; }
            public Rect Rect { get; }
            public Color Color { get; }
            // the control name given by GUI.SetNextControlName, if any
            internal string Name { get; }
        }

        // One input from the host, delivered in the next frame.
        private sealed class HostInput
        {
            public KeyCode Key;
            public bool Shift;
            public Vector2? Click;
            public string Text;
        }

        private static readonly List<HostInput> Pending = new List<HostInput>();
        private static readonly List<KeyCode> Release = new List<KeyCode>();
        private static readonly List<Object> Doomed = new List<Object>();
        private static List<DrawnItem> s_drawn = new List<DrawnItem>();

        public static IReadOnlyList<DrawnItem> Drawn => s_drawn;

        public static void PressKey(KeyCode key, bool shift) => Pending.Add(new HostInput { Key = key, Shift = shift });

        public static void Type(string text) => Pending.Add(new HostInput { Text = text ?? "" });

        public static bool Click(string text)
        {
            // "#N" is the Nth item drawn, for a control with no text or name of its own.
            DrawnItem hit = string.IsNullOrEmpty(text) ? null : text.StartsWith("#") && int.TryParse(text.Substring(1), out int n)
                ? s_drawn.ElementAtOrDefault(n)
                : s_drawn.FirstOrDefault(d => d.Text == text || d.Name == text);
            if (hit == null)
                return false;
            Pending.Add(new HostInput { Click = hit.Rect.center });
            return true;
        }

        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;

            List<HostInput> inputs = Pending.ToList();
            Pending.Clear();
            var events = new List<Event>();
            SetInput(inputs, events);

            MonoBehaviour[] scripts = Object.Live.OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour mb in scripts)
                if (mb.isActiveAndEnabled && !mb.m_started)
                {
                    mb.m_started = true;
                    mb.CallMessage("Start");
                }
            Call(scripts, "Update");
            Call(scripts, "LateUpdate");

            events.Add(new Event { type = EventType.Repaint });
            foreach (Event e in events)
            {
                // the mouse stays where it was last clicked
                if (e.isMouse)
                    Imgui.RawMouse = e.mousePosition;
                OnGUI(new Event { type = EventType.Layout });
                if (e.type == EventType.Repaint)
                    Imgui.Recording = new List<DrawnItem>();
                OnGUI(e);
                if (Imgui.Recording != null)
                {
                    s_drawn = Imgui.Recording;
                    Imgui.Recording = null;
                }
            }
            // outside OnGUI there is no event, as in Unity
            Event.current = null;

            Object[] doomed = Doomed.ToArray();
            Doomed.Clear();
            foreach (Object o in doomed)
                o.DestroyNow();
        }

        // This frame's keys and mouse for Input, and the events they make for OnGUI.
        private static void SetInput(List<HostInput> inputs, List<Event> events)
        {
            Input.Down.Clear();
            Input.Up.Clear();
            foreach (KeyCode k in Release)
            {
                Input.Held.Remove(k);
                Input.Up.Add(k);
            }
            Release.Clear();
            foreach (HostInput i in inputs)
            {
                if (i.Click.HasValue)
                {
                    Vector2 p = i.Click.Value;
                    Input.mousePosition = new Vector3(p.x, Screen.height - p.y, 0f);
                    Input.Down.Add(KeyCode.Mouse0);
                    Input.Up.Add(KeyCode.Mouse0);
                    events.Add(new Event { type = EventType.MouseDown, mousePosition = p });
                    events.Add(new Event { type = EventType.MouseUp, mousePosition = p });
                }
                else if (i.Text != null)
                {
                    foreach (char c in i.Text)
                        events.Add(new Event { type = EventType.KeyDown, character = c });
                }
                else
                {
                    Input.Down.Add(i.Key);
                    Input.Held.Add(i.Key);
                    Release.Add(i.Key);
                    if (i.Shift && Input.Held.Add(KeyCode.LeftShift))
                        Release.Add(KeyCode.LeftShift);
                    events.Add(new Event { type = EventType.KeyDown, keyCode = i.Key, character = CharOf(i.Key, i.Shift) });
                }
            }
        }

        private static char CharOf(KeyCode key, bool shift)
        {
            if (key >= KeyCode.A && key <= KeyCode.Z)
                return (char)((shift ? 'A' : 'a') + (key - KeyCode.A));
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
                return (char)('0' + (key - KeyCode.Alpha0));
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9)
                return (char)('0' + (key - KeyCode.Keypad0));
            if (key == KeyCode.Return || key == KeyCode.KeypadEnter)
                return '\n';
            return '\0';
        }

        private static void Call(MonoBehaviour[] scripts, string message)
        {
            foreach (MonoBehaviour mb in scripts)
                if (mb.m_started && mb.isActiveAndEnabled)
                    mb.CallMessage(message);
        }

        // One pass of OnGUI over every active script that has it.
        private static void OnGUI(Event e)
        {
            foreach (MonoBehaviour mb in Object.Live.OfType<MonoBehaviour>().ToArray())
            {
                if (!mb.isActiveAndEnabled || !mb.HasMessage("OnGUI"))
                    continue;
                Imgui.Begin(mb.GetInstanceID(), e);
                try
                {
                    mb.CallMessage("OnGUI");
                }
                finally
                {
                    Imgui.End();
                }
            }
        }

        // ---- Destroy ----

        internal static void QueueDestroy(Object obj)
        {
            if (!Doomed.Contains(obj))
                Doomed.Add(obj);
        }
    }
}
