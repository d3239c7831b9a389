namespace FenriRo.Core
{
    /// <summary>
    /// What one check of an <see cref="OperationPipeline{TInput,TOutput}"/> decided about its input:
    /// Success lets the next check answer the same question, anything else
    /// stops the pipeline there and becomes the pipeline's own
    /// <see cref="OperationResponse{T}"/> at that status.
    /// </summary>
    public readonly struct ValidationResult
    {
        /// <summary>Success, Rejected or Ignored.</summary>
        public ResponseStatus Status { get; }

        /// <summary>Why the check said <see cref="Status"/>; "" when it is Success.</summary>
        public string Reason { get; }

        /// <summary>
        /// Private so only the factories build one; a default instance is Success with a null
        /// Reason.
        /// </summary>
        private ValidationResult(ResponseStatus status, string reason)
        {
            Status = status;
            Reason = reason ?? "";
        }

        /// <summary>True only for <see cref="ResponseStatus.Success"/>: the check found nothing against the value, and the pipeline tries its next check, or its decision when there is none left.</summary>
        public bool IsValid { get { return Status == ResponseStatus.Success; } }

        /// <summary>Deliberately held back: the pipeline answers Rejected with this check's <paramref name="reason"/>.</summary>
        public static ValidationResult Reject(string reason) => new ValidationResult(ResponseStatus.Rejected, reason);

        /// <summary>Nobody asked for this: the pipeline answers Ignored with this check's <paramref name="reason"/>.</summary>
        public static ValidationResult Ignore(string reason) => new ValidationResult(ResponseStatus.Ignored, reason);

        /// <summary>Reject when <paramref name="condition"/> is false, with <paramref name="reason"/> as the answer; otherwise <see cref="Valid"/>.</summary>
        public static ValidationResult RejectUnless(bool condition, string reason) =>
            condition ? Valid : Reject(reason);

        /// <summary>Ignore when <paramref name="condition"/> is false, with <paramref name="reason"/> as the answer; otherwise <see cref="Valid"/>. The companion to <see cref="RejectUnless"/> for something no one has asked for rather than something refused.</summary>
        public static ValidationResult IgnoreUnless(bool condition, string reason) =>
            condition ? Valid : Ignore(reason);

        /// <summary>Nothing found against the value: one shared instance rather than a fresh one per check.</summary>
        public static readonly ValidationResult Valid = new ValidationResult(ResponseStatus.Success, "");

        /// <summary>
        /// Success prints as "Valid" whatever its reason, matching the pipeline's own words.
        /// </summary>
        public override string ToString() => IsValid ? "Valid" : (Status.ToString() + ": " + Reason);
    }
}
