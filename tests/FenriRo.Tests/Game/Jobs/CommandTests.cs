/*
 * Tests mod console commands through the game's own console as the shared host runs it. A
 * registered command must appear in help and receive its words. A second registration under the
 * same name with different case must be refused. A command that throws must have its error printed
 * and logged instead of thrown. TestCommand wraps a name and a delegate so each test registers a
 * command without a class of its own.
 */
using System;
using FenriRo.Common;
using Xunit;

namespace FenriRo.Tests.Game.Jobs
{
    /// <summary>Job 15: a mod's console command, through the game's console as the host runs it.</summary>
    [Collection("game")]
    public sealed class CommandTests
    {
        private readonly TheGame _game = TheGame.Instance;

        [Fact]
        public void A_mods_command_is_listed_by_help_and_runs_with_its_words()
        {
            // The console set up again: the InitTerminal postfix registers the mods' commands once more.
            Terminal.commands.Remove("example_echo");
            // Removing the entry first lets InitTerminal add example_echo again instead of finding
            // it already present.
            Terminal.InitTerminal();
            Assert.Contains("example_echo - Prints the words it is given (ExampleMod)", _game.Type("help").Split('\n'));
            Assert.Equal("example_echo: one two", _game.Type("example_echo one two"));
        }

        [Fact]
        public void A_second_command_under_a_taken_name_is_refused_and_the_first_stays()
        {
            bool added = true;
            // Example_Echo differs from example_echo only in case, so names are matched without
            // regard to case.
            string log = _game.LogOf(() => added = KyCommands.Add(new TestCommand("Example_Echo", _ => { })));
            Assert.False(added);
            Assert.Contains("KyCommands.Add: 'Example_Echo' refused - already registered by ExampleMod.ExampleMod+EchoCommand", log);
            Assert.Equal("example_echo: still", _game.Type("example_echo still"));
        }

        [Fact]
        public void A_throwing_command_prints_why_and_is_logged_not_thrown()
        {
            // The command throws with its first word, so running it with "luck" should print "no
            // luck".
            Assert.True(KyCommands.Add(new TestCommand("fenriro_tests_throw", words => throw new InvalidOperationException("no " + words[0]))));
            string printed = null;
            string log = _game.LogOf(() => printed = _game.Type("fenriro_tests_throw luck"));
            Assert.Equal("fenriro_tests_throw failed: no luck", printed);
            Assert.Contains("KyCommands: 'fenriro_tests_throw' (" + typeof(TestCommand).FullName + ") threw System.InvalidOperationException: no luck - shown in the console", log);
        }

        private sealed class TestCommand : KyCommand
        {
            private readonly string _name;
            private readonly Action<string[]> _run;

            public TestCommand(string name, Action<string[]> run)
            {
                _name = name;
                _run = run;
            }

            public override string Name => _name;

            public override string Help => "A command of the tests";

            public override void Run(string[] args) => _run(args);
        }
    }
}
