/*
 * Exercises CommandDispatcher, which routes each command to the handler registered for its exact
 * type and returns that handler's OperationResponse. A null command, an unhandled type, a wrong
 * result type or a thrown exception becomes a Failed response. An optional sink passed to the
 * constructor receives trace lines for registrations and dispatches.
 */
using System;
using System.Collections.Generic;
using FenriRo.Core;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class CommandDispatcherTests
    {
        /// <summary>
        /// Ping carries a number for Echo to return. LoudPing derives from it to show that handlers
        /// of a base type are not used, and Both claims two result types.
        /// </summary>
        private class Ping : ICommand<int> { public int N; }
        private sealed class LoudPing : Ping { }
        private sealed class Both : ICommand<int>, ICommand<string> { }

        /// <summary>
        /// Wraps a delegate so each test can state its handler's behaviour inline.
        /// </summary>
        private sealed class Handler<TCommand, TResult> : ICommandHandler<TCommand, TResult> where TCommand : ICommand<TResult>
        {
            private readonly Func<TCommand, OperationResponse<TResult>> _run;
            public Handler(Func<TCommand, OperationResponse<TResult>> run) { _run = run; }
            public OperationResponse<TResult> Handle(TCommand command) { return _run(command); }
        }

        private static readonly Handler<Ping, int> Echo = new Handler<Ping, int>(p => OperationResponse<int>.Success(p.N));

        [Fact]
        public void RegisteredHandlerAnswersAndEachDispatchIsTracedOnce()
        {
            var lines = new List<string>();
            var dispatcher = new CommandDispatcher(lines.Add);

            Assert.True(dispatcher.Register(Echo));
            Assert.Equal(OperationResponse<int>.Success(4), dispatcher.Dispatch(new Ping { N = 4 }));
            Assert.Equal("CommandDispatcher: Ping -> Success", lines[lines.Count - 1]);
            // The two lines are the registration and the single dispatch, so a dispatch writes
            // exactly one trace line.
            Assert.Equal(2, lines.Count);
        }

        [Fact]
        public void RegisteringATypeAgainReplacesItsHandler()
        {
            var lines = new List<string>();
            var dispatcher = new CommandDispatcher(lines.Add);
            dispatcher.Register(Echo);
            // Registering Ping again swaps the handler instead of adding one, and the replacement
            // is traced as the second line.
            dispatcher.Register(new Handler<Ping, int>(p => OperationResponse<int>.Success(-1)));

            Assert.Equal(1, dispatcher.Count);
            Assert.Equal(-1, dispatcher.Dispatch(new Ping()).Value);
            Assert.StartsWith("CommandDispatcher: replaced the handler of Ping", lines[1]);
        }

        [Fact]
        public void MissingCommandOrHandlerFails()
        {
            var dispatcher = new CommandDispatcher();
            dispatcher.Register(Echo);

            Assert.Equal(OperationResponse<int>.Failed("no command given"), dispatcher.Dispatch<int>(null));
            // LoudPing is a Ping, yet the lookup goes by its own type, so Echo does not answer it.
            Assert.Equal(OperationResponse<int>.Failed("no handler registered for LoudPing"), dispatcher.Dispatch(new LoudPing()));
            Assert.False(dispatcher.Handles(null));
        }

        [Fact]
        public void DispatchUnderAnotherResultTypeFails()
        {
            var dispatcher = new CommandDispatcher();
            // The handler is registered for Both with an int result; asking for string finds the
            // type but not that result type.
            dispatcher.Register(new Handler<Both, int>(b => OperationResponse<int>.Success(1)));

            Assert.Equal(OperationResponse<string>.Failed("the handler of Both answers another result type"),
                dispatcher.Dispatch<string>(new Both()));
        }

        [Theory]
        [InlineData(false, "handler of Ping threw InvalidOperationException: boom")]
        [InlineData(true, "handler of Ping got the wrong command type: boom")]
        public void ThrowingHandlerBecomesFailed(bool cast, string reason)
        {
            var dispatcher = new CommandDispatcher();
            dispatcher.Register(new Handler<Ping, int>(p =>
            {
                if (cast) throw new InvalidCastException("boom");
                throw new InvalidOperationException("boom");
            }));

            Assert.Equal(OperationResponse<int>.Failed(reason), dispatcher.Dispatch(new Ping()));
        }
    }
}
