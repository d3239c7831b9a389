namespace FenriRo.Core
{
    /// <summary>
    /// Whether the operator may act on the value. There are exactly four of
    /// them, nothing between.
    /// </summary>
    public enum ResponseStatus
    {
        /// <summary>Allowed, and the value it arrived with is safe to act on.</summary>
        Success,

        /// <summary>
        /// Deliberately held back: the caller DID understand the command.
        /// </summary>
        Rejected,

        /// <summary>
        /// Nobody asked for anything: input arrived that no one had asked for.
        /// </summary>
        Ignored,

        /// <summary>
        /// The game could not answer: a null or broken input, so no value can be shown as the game's answer.
        /// </summary>
        Failed
    }

    /// <summary>
    /// One request, as it is answered: <see cref="IsSuccess"/> is true only for
    /// <see cref="ResponseStatus.Success"/>; <see cref="Value"/> is what it
    /// carries, and is safe to act on only there.
    /// </summary>
    public readonly struct OperationResponse<T>
    {
        /// <summary>
        /// Default is Success, so a default-constructed response reports success with a default
        /// value.
        /// </summary>
        public ResponseStatus Status { get; }

        /// <summary>What the response carries; the default of its type unless it is a Success.</summary>
        public T Value { get; }
        public string Reason { get; }

        /// <summary>
        /// The only way to build one directly, for whatever isn't one of the
        /// four outcomes below. A null reason becomes "".
        /// </summary>
        public OperationResponse(ResponseStatus status, T value, string reason)
        {
            Status = status;
            // The value is stored whatever the status, so only the factories keep it at default
            // for non-success.
            Value = value;
            Reason = reason ?? "";
        }

        /// <summary>True only for <see cref="ResponseStatus.Success"/>: the one status whose <see cref="Value"/> may be acted on.</summary>
        public bool IsSuccess { get { return Status == ResponseStatus.Success; } }

        /// <summary>Allowed, with the value it was allowed with: the only status whose <see cref="Value"/> is safe to act on. <paramref name="reason"/> is usually left out.</summary>
        public static OperationResponse<T> Success(T value, string reason = "") =>
            new OperationResponse<T>(ResponseStatus.Success, value, reason);

        /// <summary>Deliberately held back, the caller DID understand the command. <paramref name="reason"/> is what the person at the operator's console is shown.</summary>
        public static OperationResponse<T> Rejected(string reason) =>
            new OperationResponse<T>(ResponseStatus.Rejected, default(T), reason);

        /// <summary>Nobody asked for anything. <paramref name="reason"/> says why nothing was done, so "nothing was done" is a completed negative answer rather than an absence of one.</summary>
        public static OperationResponse<T> Ignored(string reason) =>
            new OperationResponse<T>(ResponseStatus.Ignored, default(T), reason);

        /// <summary>The game could not answer: a null or broken input.</summary>
        public static OperationResponse<T> Failed(string reason) =>
            new OperationResponse<T>(ResponseStatus.Failed, default(T), reason);

        /// <summary>Re-present this response's status and reason under another value type, without its value.</summary>
        public OperationResponse<TOther> As<TOther>() =>
            new OperationResponse<TOther>(Status, default(TOther), Reason);

        public override string ToString()
        {
            // The status name alone answers "did it work";
            // the reason beside it, when there is one, answers why it did not.
            return string.IsNullOrEmpty(Reason) ? Status.ToString() : (Status.ToString() + ": " + Reason);
        }
    }
}
