// The host's devices (keyboard, gamepad, mouse, screen) as console commands of the game stand-in;
// not real devices.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Host
{
    internal static class Devices
    {
        internal static void Register(GameHost host)
        {
            new Terminal.ConsoleCommand("press", "press KEY[+KEY...]: holds all but the last key or pad button, the last goes down for one frame", Press);
            new Terminal.ConsoleCommand("click", "click TEXT: clicks the first shown element whose text is TEXT", args => Say(args, Click(Rest(args))));
            new Terminal.ConsoleCommand("type", "type TEXT: types into the focused text field", args => Say(args, UiDevice.Type(Rest(args)) ? null : "type: no text field has the focus"));
            new Terminal.ConsoleCommand("screen", "screen: prints the shown UI, one element a line", args => args.Context.AddString(Screen()));
            new Terminal.ConsoleCommand("wait", "wait SECONDS: lets the game run", args => EngineLoop.RunSeconds(args.Args.Length > 1 && float.TryParse(args.Args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s) ? s : 1f));
            new Terminal.ConsoleCommand("quit", "quit: ends the game", args => host.Quitting = true);
        }

        private static void Press(Terminal.ConsoleEventArgs args)
        {
            string[] names = args.Args.Length > 1 ? args.Args[1].Split('+') : new string[0];
            string unknown = names.FirstOrDefault(n => !IsKey(n, out _) && !ZInput.instance.m_buttons.ContainsKey(n));
            if (names.Length == 0 || unknown != null)
            {
                args.Context.AddString("press: unknown key or button '" + unknown + "'");
                return;
            }
            // What the press holds, let go after its frame.
            List<Action> held = new List<Action>();
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                bool last = i == names.Length - 1;
                if (IsKey(name, out KeyCode key))
                {
                    if (last)
                    {
                        Input.Press(key);
                        UiDevice.Key(key);
                    }
                    else
                    {
                        Input.Hold(key);
                        held.Add(() => Input.Release(key));
                    }
                }
                else if (last)
                {
                    ZInput.PressButton(name);
                }
                else
                {
                    ZInput.HoldButton(name);
                    held.Add(() => ZInput.ReleaseButton(name));
                }
            }
            // A whole press: its own frame down, then everything is let go for the line's frame (which sees the
            // release, and keeps two presses of one button apart).
            EngineLoop.RunFrame();
            held.ForEach(release => release());
        }

        private static bool IsKey(string name, out KeyCode key) => Enum.TryParse(name, true, out key) && !int.TryParse(name, out _);

        private static string Click(string text)
        {
            VisualElement target = Shown().FirstOrDefault(e => UiDevice.TextOf(e) == text)
                ?? Shown().FirstOrDefault(e => string.Equals(UiDevice.TextOf(e), text, StringComparison.OrdinalIgnoreCase));
            if (target == null)
            {
                return "click: no shown element reads '" + text + "'";
            }
            return UiDevice.Click(target) ? null : "click: '" + text + "' takes no click";
        }

        // Every shown element, depth first.
        private static IEnumerable<VisualElement> Shown()
        {
            return UiDevice.Roots.SelectMany(Tree).Where(UiDevice.Shown);
        }

        private static IEnumerable<VisualElement> Tree(VisualElement e)
        {
            return new[] { e }.Concat(e.Children().SelectMany(Tree));
        }

        private static string Screen()
        {
            List<string> lines = new List<string>();
            foreach (VisualElement root in UiDevice.Roots)
            {
                Print(root, 0, lines);
            }
            return lines.Count == 0 ? "(nothing shown)" : string.Join("\n", lines);
        }

        // Each shown element's type, name and text; plain unnamed boxes only pass on their indent.
        private static void Print(VisualElement e, int depth, List<string> lines)
        {
            if (!UiDevice.Shown(e))
            {
                return;
            }
            string text = UiDevice.TextOf(e);
            bool plain = e.GetType() == typeof(VisualElement) && string.IsNullOrEmpty(e.name) && string.IsNullOrEmpty(text);
            if (!plain)
            {
                lines.Add(new string(' ', depth * 2) + e.GetType().Name + (string.IsNullOrEmpty(e.name) ? "" : " #" + e.name) + (text == null ? "" : " \"" + text + "\""));
            }
            foreach (VisualElement child in e.Children())
            {
                Print(child, plain ? depth : depth + 1, lines);
            }
        }

        private static string Rest(Terminal.ConsoleEventArgs args)
        {
            string line = args.FullLine.TrimStart();
            int space = line.IndexOf(' ');
            return space < 0 ? "" : line.Substring(space + 1);
        }

        private static void Say(Terminal.ConsoleEventArgs args, string problem)
        {
            if (problem != null)
            {
                args.Context.AddString(problem);
            }
        }
    }
}
