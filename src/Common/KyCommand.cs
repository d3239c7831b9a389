using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using FenriRo.Core;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace FenriRo.Common
{
    // A console command a mod defines.
    //
    // It reaches the game's own console: help shows it, it is typed with the
    // command's name, completion suggests it.
    //
    // Defining a command needs FenriRo, the library that defines KyCommand, to be loaded.
    public abstract class KyCommand
    {
        // The name typed in the console. One word, like every game command.
        public abstract string Name { get; }

        // The line the game prints under the name in "help".
        public abstract string Help { get; }

        // Runs the command. args are the words after the name.
        public abstract void Run(string[] args);

        // Commands that change the world need the cheat flag in the game, so
        // they stay out of the hands of players who did not ask for them.
        // Left at false, the command is open to everyone.
        public virtual bool IsCheat => false;

        // Completion suggestions for a word - tab-completion. Empty by default.
        public virtual List<string> Options()
        {
            ModLog.Every($"{nameof(KyCommand)}.Options:27", 2.0,
                $"{nameof(KyCommand)}.Options returns");
            return new List<string>();
        }
    }

    public static class KyCommands
    {
        // The plugin GUID of FenriRo, the library that defines KyCommand.
        public const string FensaroToolsGuid = "com.kydldev.FenriRo";

        /// <summary>
        /// Kept in the order added; RegisterAll registers them again in this order.
        /// </summary>
        private static readonly List<KyCommand> Commands = new List<KyCommand>();

        // Registers a command. False when FenriRo is not loaded, or when a
        // command with the same name is already there - the first one wins,
        // because a console command has a single name and there is no prefix
        // to tell them apart.
        //
        // The command is kept and registered at once; RegisterAll registers
        // every kept command again, and a reject says why.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Add(KyCommand command)
        {
            // NoInlining on Add keeps GetCallingAssembly pointing at the calling mod.
            ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
            bool loaded = Chainloader.PluginInfos.ContainsKey(FensaroToolsGuid);
            if (command == null || !loaded)
            {
                ModLog.Verbose(ctx,
                    $"{nameof(KyCommands)}.Add: '{command?.Name}' not registered - command={command != null}, FenriRo "
                    + $"loaded={loaded} (rule 33)");
                return false;
            }

            // Names are compared ignoring case, matching the lowercased key of the game's list, so
            // "Foo" and "foo" collide.
            KyCommand existing = Commands.FirstOrDefault(c =>
                string.Equals(c.Name, command.Name, StringComparison.OrdinalIgnoreCase));
            // Adding the same instance again is not a reject: it is registered once more and the
            // result of that is returned.
            if (existing != null && !ReferenceEquals(existing, command))
            {
                ModLog.Warn(ctx,
                    $"{nameof(KyCommands)}.Add: '{command.Name}' refused - already registered by "
                    + existing.GetType().FullName);
                return false;
            }
            // The same command is kept in the list only once.
            if (existing == null)
            {
                Commands.Add(command);
            }

            bool done = Register(command);
            ModLog.Verbose(ctx,
                $"{nameof(KyCommands)}: '{command.Name}' registered={done} (cheat={command.IsCheat}, total {Commands.Count})");
            return done;
        }

        // Registers every command added through Add in the game's console.
        // Returns how many reached the console.
        internal static int RegisterAll()
        {
            // Count runs Register for every command, building each ConsoleCommand again; the
            // result is how many the check in Register found.
            int registered = Commands.Count(Register);
            ModLog.Verbose(
                $"{nameof(KyCommands)}.RegisterAll: {registered} of {Commands.Count} command(s) in the game's console");
            return registered;
        }

        // ConsoleCommand registers itself in the game's list as it is built, so
        // construction is the registration. IsCheat is passed as the cheat flag.
        private static bool Register(KyCommand command)
        {
            // The object is discarded; building it is what puts the command in the game's list.
            new Terminal.ConsoleCommand(command.Name, command.Help,
                (Terminal.ConsoleEvent)(args => Run(command, args)),
                command.IsCheat, false, false, false, false, false,
                (Terminal.ConsoleOptionsFetcher)(() => command.Options()), false, false, false);

            // The game's list key is the name lowercased, so that is the shape
            // this checks.
            System.Collections.IDictionary list =
                typeof(Terminal).GetField("commands", BindingFlags.Static | BindingFlags.Public
                    | BindingFlags.NonPublic)?.GetValue(null) as System.Collections.IDictionary;
            // False when the field is not found or is not a dictionary, even if construction
            // itself worked.
            bool inList = list != null && list.Contains(command.Name.ToLowerInvariant());
            if (CoreLog.On)
            {
                ModLog.Verbose($"{nameof(KyCommands)}.Register: '{command.Name}' in the game's list={inList}");
            }
            return inList;
        }

        // The console hands the command line as Args[0] = the command name,
        // then its words. KyCommand.Run gets the words only, so a command never
        // sees its own name at [0].
        private static void Run(KyCommand command, Terminal.ConsoleEventArgs args)
        {
            // With no args, or only the name at [0], run with an empty array, never null.
            string[] words = args.Args == null || args.Args.Length < 2
                ? new string[0] : args.Args.Skip(1).ToArray();
            ModLog.Verbose(
                $"{nameof(KyCommands)}: '{command.Name}' runs with {words.Length} argument(s): {string.Join(" ", words)}");
            try
            {
                command.Run(words);
            }
            catch (Exception ex)
            {
                // A thrown command must not take the console down - the line
                // goes to the game's console and to the log.
                ModLog.Warn(
                    $"{nameof(KyCommands)}: '{command.Name}' ({command.GetType().FullName}) threw "
                    + $"{ex.GetType().FullName}: {ex.Message} - shown in the console");
                // With no console context the message reaches only the log.
                args.Context?.AddString($"{command.Name} failed: {ex.Message}");
            }
        }
    }
}
