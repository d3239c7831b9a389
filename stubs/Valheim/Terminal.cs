// Stand-in for the game's console (Terminal, Console, Chat): the command list, running a typed
// line, and the output lines (also written to standard output). No window. Not the real game.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    /// <summary>Every console command, keyed by its lower-case name.</summary>
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;

    /// <summary>The lines printed so far.</summary>
    public List<string> m_chatBuffer = new List<string>();
    /// <summary>Stand-in state: the window is open.</summary>
    public bool m_visible;
    /// <summary>Stand-in state: the input line has the keyboard.</summary>
    public bool m_focused;

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    /// <summary>A typed line: Args are its words, the command's name first.</summary>
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsSecret;
        private readonly ConsoleEvent action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        /// <summary>Puts itself into <see cref="commands"/> under its lower-case name (a later one replaces an earlier one).
        /// The flags the stand-in does not act on (network, server, admin ...) are not kept.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool b6 = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false,
            bool onlyAdmin = false)
        {
            Command = command;
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsSecret = isSecret;
            m_tabOptionsFetcher = optionsFetcher;
            commands[command.ToLower()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);

        /// <summary>The completions for the command's arguments.</summary>
        public List<string> GetTabOptions() => m_tabOptionsFetcher?.Invoke();
    }

    protected virtual void Awake() => InitTerminal();

    /// <summary>Registers the game's own commands, once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized)
        {
            return;
        }
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values.Where(c => !c.IsSecret).OrderBy(c => c.Command))
            {
                args.Context.AddString(c.Command + " - " + c.Description);
            }
        });
    }

    /// <summary>Runs a typed line: its first word names the command; an unknown one is reported.</summary>
    public void TryRunCommand(string text)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Args.Length == 0)
        {
            return;
        }
        if (commands.TryGetValue(args.Args[0].ToLower(), out ConsoleCommand command))
        {
            command.RunAction(args);
        }
        else
        {
            AddString("Unknown command: " + args.Args[0]);
        }
    }

    /// <summary>Prints a line into the console, and to standard output.</summary>
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.Out.WriteLine(text);
    }
}

/// <summary>The developer console (F5 in the game).</summary>
public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : Terminal
{
    public static Chat instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    public bool HasFocus() => m_focused;

    public bool IsChatDialogWindowVisible() => m_visible;
}
