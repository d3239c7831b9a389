using System;
using System.Collections.Generic;

namespace FenriRo.Core
{
    /// <summary>
    /// Command (GoF): a command is a request to do one action. Asking for it
    /// by its type keeps the part that HEARS the command from growing a
    /// switch with the code that does the action inside it. A command with
    /// nothing registered for it says so instead of throwing.
    /// </summary>
    public sealed class CommandDispatcher
    {
        private readonly Action<string> _trace;
        /// <summary>
        /// Each value is a forwarder typed by its command's result type, stored as object so one
        /// table holds every result type.
        /// </summary>
        private readonly Dictionary<Type, object> _handlers = new Dictionary<Type, object>();

        /// <param name="trace">Where registrations, replacements and any refusal go.</param>
        public CommandDispatcher(Action<string> trace = null)
        {
            _trace = trace;
        }

        /// <summary>How many command types are registered.</summary>
        public int Count { get { return _handlers.Count; } }

        /// <summary>
        /// Register what runs a command. Registering a second handler for the
        /// same command type replaces the first.
        /// </summary>
        public bool Register<TCommand, TResult>(ICommandHandler<TCommand, TResult> handler) where TCommand : ICommand<TResult>
        {
            if (handler == null) { throw new ArgumentNullException("handler"); }
            // The forwarder casts back to the registered command type; the table key is that type,
            // so the cast matches whatever Dispatch finds by GetType.
            Func<ICommand<TResult>, OperationResponse<TResult>> forwarder = c => handler.Handle((TCommand)(object)c);
            bool replaced = _handlers.ContainsKey(typeof(TCommand));
            _handlers[typeof(TCommand)] = forwarder;
            Trace("CommandDispatcher: " + (replaced ? "replaced" : "registered") + " the handler of " +
                  typeof(TCommand).Name + " (" + _handlers.Count + " command types)");
            // True once the type is in the table; a null handler threw before this point.
            return Handles(typeof(TCommand));
        }

        /// <summary>Whether someone runs this command type — else <see cref="Dispatch{TResult}"/> says so.</summary>
        public bool Handles(Type commandType)
        {
            return commandType != null && _handlers.ContainsKey(commandType);
        }

        /// <summary>
        /// Run a command. The registered handler's answer is handed back as it
        /// was; a missing command, a missing handler, a handler of another
        /// result type or a handler that throws answers Failed with the reason.
        /// Every answer is traced.
        /// </summary>
        public OperationResponse<TResult> Dispatch<TResult>(ICommand<TResult> command)
        {
            if (command == null) { return Done<TResult>("null", OperationResponse<TResult>.Failed("no command given")); }
            // Looked up by the runtime type exactly, so a subclass of a registered command finds
            // no handler.
            Type commandType = command.GetType();
            object raw;
            if (!_handlers.TryGetValue(commandType, out raw))
            {
                return Done<TResult>(commandType.Name,
                    OperationResponse<TResult>.Failed("no handler registered for " + commandType.Name));
            }
            // Null when the command was registered under a different result type than the one
            // asked for now.
            var forwarder = raw as Func<ICommand<TResult>, OperationResponse<TResult>>;
            if (forwarder == null)
            {
                return Done<TResult>(commandType.Name,
                    OperationResponse<TResult>.Failed("the handler of " + commandType.Name + " answers another result type"));
            }
            try
            {
                return Done<TResult>(commandType.Name, forwarder(command));
            }
            catch (InvalidCastException ex)
            {
                // Our own forwarder casts command to TCommand; this is the case only if the dispatch table were ever corrupted.
                return Done<TResult>(commandType.Name,
                    OperationResponse<TResult>.Failed("handler of " + commandType.Name + " got the wrong command type: " + ex.Message));
            }
            catch (Exception ex)
            {
                // A handler that throws must not take the caller down with it: it hears this back as a reason.
                return Done<TResult>(commandType.Name,
                    OperationResponse<TResult>.Failed("handler of " + commandType.Name + " threw " + ex.GetType().Name + ": " + ex.Message));
            }
        }

        private OperationResponse<TResult> Done<TResult>(string command, OperationResponse<TResult> response)
        {
            Trace("CommandDispatcher: " + command + " -> " + response.ToString());
            return response;
        }

        private void Trace(string line)
        {
            if (_trace != null) { _trace(line); }
        }
    }
}
