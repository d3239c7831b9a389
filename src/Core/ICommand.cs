namespace FenriRo.Core
{
    /// <summary>A command whose handler answers with a <typeparamref name="TResult"/>.</summary>
    public interface ICommand<TResult>
    {
    }

    /// <summary>Handles one kind of command (the <see cref="CommandDispatcher"/> routes to it).</summary>
    public interface ICommandHandler<in TCommand, TResult>
        where TCommand : ICommand<TResult>
    {
        OperationResponse<TResult> Handle(TCommand command);
    }
}
