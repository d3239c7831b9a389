/*
 * Defines the outcome types shared by operations and checks: a status kind, an operation response
 * carrying a status, a value and a reason, and a validation verdict carrying a status and a
 * reason. OperationPipeline turns a failed verdict into a response with the same status and
 * reason, so the two structs share ResponseStatus. Both structs store null reasons as empty text
 * and compare by value over tuples of their fields. Every member first asks CoreLog.Due with its
 * own key and 2.0 whether to write a verbose line, so frequent calls do not flood the log.
 */
namespace FenriRo.Core
{
    using System;

    /// <summary>The outcome kind of an operation or a validation check.</summary>
    public enum ResponseStatus
    {
        /// <summary>Done.</summary>
        Success,

        /// <summary>Refused, with a reason shown to the user.</summary>
        Rejected,

        /// <summary>Not handled.</summary>
        Ignored,

        /// <summary>Processed but failed with a reason.</summary>
        Failed
    }

    /// <summary>The result of an operation: a status, the value when done, and the reason when not.</summary>
    public readonly struct OperationResponse<T> : IEquatable<OperationResponse<T>>
    {
        /// <summary>
        /// Any status may be paired with any value; nothing here forces Value to be default when
        /// the status is not Success.
        /// </summary>
        public OperationResponse(ResponseStatus status, T value, string reason)
        {
            // Logging comes before the field assignments, so the line shows the arguments as
            // passed, including a null reason.
            if (CoreLog.Due("OperationResponse.OperationResponse", 2.0))
            {
                CoreLog.Verbose(
                    "OperationResponse.OperationResponse (one in 2 s, D-147)(status="
                    + CoreLog.Shown(status)
                    + ", value="
                    + CoreLog.Shown(value)
                    + ", reason="
                    + CoreLog.Shown(reason)
                    + ")");
            }

            Status = status;
            Value = value;
            // A null reason becomes empty text, so ToString and equality treat null and empty
            // alike; only default(OperationResponse<T>) keeps a null Reason, and it reads as
            // Success because Success is the enum's zero value.
            Reason = reason ?? "";
        }

        /// <summary>True when the operation succeeded (status Success).</summary>
        public bool IsSuccess
        {
            // Rejected, Ignored and Failed all give false, so callers such as the installer treat
            // every non-Success status as a failure.
            get { return Status == ResponseStatus.Success; }
        }

        /// <summary>The status of the operation.</summary>
        public ResponseStatus Status { get; }

        /// <summary>The produced value (meaningful when IsSuccess).</summary>
        public T Value { get; }

        /// <summary>Why it was rejected, ignored or failed; empty on success.</summary>
        public string Reason { get; }

        /// <summary>A successful result carrying a value.</summary>
        public static OperationResponse<T> Success(T value)
        {
            // Uses a different gate key from the two-argument overload, so each overload has its
            // own logging gate.
            if (CoreLog.Due("OperationResponse.Success(value)", 2.0))
            {
                CoreLog.Verbose("OperationResponse.Success (one in 2 s, D-147): value="
                    + CoreLog.Shown(value) + ", no reason");
            }

            // Delegates with empty text, so Success(v), Success(v, "") and Success(v, null) all
            // compare equal.
            return Success(value, "");
        }

        /// <summary>A successful result carrying a value and a note on how it was reached.</summary>
        public static OperationResponse<T> Success(T value, string reason)
        {
            if (CoreLog.Due("OperationResponse.Success", 2.0))
            {
                CoreLog.Verbose(
                    "OperationResponse.Success (one in 2 s, D-147): returns Success(value="
                    + CoreLog.Shown(value)
                    + ", reason="
                    + CoreLog.Shown(reason)
                    + ")");
            }

            return new OperationResponse<T>(ResponseStatus.Success, value, reason);
        }

        /// <summary>A refusal with the reason the user sees.</summary>
        public static OperationResponse<T> Rejected(string reason)
        {
            if (CoreLog.Due("OperationResponse.Rejected", 2.0))
            {
                CoreLog.Verbose(
                    "OperationResponse.Rejected (one in 2 s, D-147): returns Rejected(reason="
                    + reason
                    + ")");
            }

            // The value is default(T), for example 0 for int or null for a reference type, so it
            // must not be read unless IsSuccess is true.
            return new OperationResponse<T>(ResponseStatus.Rejected, default(T), reason);
        }

        /// <summary>An answer that was not handled, with its reason.</summary>
        public static OperationResponse<T> Ignored(string reason)
        {
            if (CoreLog.Due("OperationResponse.Ignored", 2.0))
            {
                CoreLog.Verbose(
                    "OperationResponse.Ignored (one in 2 s, D-147): returns Ignored(reason="
                    + reason
                    + ")");
            }

            // Same shape as Rejected: default value, the given reason, and only the status
            // differs.
            return new OperationResponse<T>(ResponseStatus.Ignored, default(T), reason);
        }

        /// <summary>A failure with its reason.</summary>
        public static OperationResponse<T> Failed(string reason)
        {
            if (CoreLog.Due("OperationResponse.Failed", 2.0))
            {
                CoreLog.Verbose(
                    "OperationResponse.Failed (one in 2 s, D-147): returns Failed(reason="
                    + reason
                    + ")");
            }

            // Same shape as Rejected with status Failed.
            return new OperationResponse<T>(ResponseStatus.Failed, default(T), reason);
        }

        /// <summary>The same status and reason carried under another value type.</summary>
        public OperationResponse<TOther> As<TOther>()
        {
            if (CoreLog.Due("OperationResponse.As", 2.0))
            {
                CoreLog.Verbose(
                    "OperationResponse.As (one in 2 s, D-147): returns "
                    + Status
                    + " as "
                    + typeof(TOther).Name
                    + " "
                    + "(reason="
                    + Reason
                    + ")");
            }

            // The value is dropped because a T cannot become a TOther; Failed("disk") of int read
            // As<string>() gives Failed with null value and reason "disk", and a Success converts
            // to Success with a default value.
            return new OperationResponse<TOther>(Status, default(TOther), Reason);
        }

        public override string ToString()
        {
            if (CoreLog.Due("OperationResponse.ToString", 2.0))
            {
                CoreLog.Verbose(string.Format(
                    "OperationResponse.ToString (one in 2 s, D-147): status={0}, reason={1}",
                    Status,
                    Reason));
            }

            // An empty reason prints only the status, so a plain success prints "Success".
            if (string.IsNullOrEmpty(Reason))
            {
                return Status.ToString();
            }

            // With a reason, status and reason are joined by a colon, for example "Rejected: no
            // room".
            return string.Format("{0}: {1}", Status, Reason);
        }

        public bool Equals(OperationResponse<T> other)
        {
            // Compares all three fields as a tuple: the status as an enum, the value through the
            // default equality comparer for T, and the reason as text, so two Rejected("a")
            // responses are equal.
            bool r = (Status, Value, Reason).Equals((
                    other.Status,
                    other.Value,
                    other.Reason));
            if (CoreLog.Due("OperationResponse.Equals", 2.0))
            {
                CoreLog.Verbose(
                    string.Format(
                        "OperationResponse.Equals (one in 2 s, D-147): returns {0}",
                        r));
            }

            return r;
        }

        public override bool Equals(object obj)
        {
            // A boxed response of another T, or a null object, gives false without calling the
            // typed Equals.
            bool r = obj is OperationResponse<T>
                && Equals((OperationResponse<T>)obj);
            if (CoreLog.Due("OperationResponse.Equals(object)", 2.0))
            {
                CoreLog.Verbose(
                    string.Format(
                        "OperationResponse.Equals(object) (one in 2 s, D-147): returns {0}",
                        r));
            }

            return r;
        }

        public override int GetHashCode()
        {
            // Hashes the same tuple that Equals compares, so equal responses always share a hash
            // code and can be used as dictionary keys.
            int r = (Status, Value, Reason).GetHashCode();
            if (CoreLog.Due("OperationResponse.GetHashCode", 2.0))
            {
                CoreLog.Verbose(
                    string.Format(
                        "OperationResponse.GetHashCode (one in 2 s, D-147): returns {0}",
                        r));
            }

            return r;
        }

        public static bool operator ==(OperationResponse<T> left, OperationResponse<T> right)
        {
            // Delegates to the typed Equals, so == and Equals never disagree.
            bool r = left.Equals(right);
            if (CoreLog.Due("OperationResponse.operator==", 2.0))
            {
                CoreLog.Verbose(
                    string.Format(
                        "OperationResponse.operator== (one in 2 s, D-147): returns {0}",
                        r));
            }

            return r;
        }

        public static bool operator !=(OperationResponse<T> left, OperationResponse<T> right)
        {
            // The exact negation of ==.
            bool r = !left.Equals(right);
            if (CoreLog.Due("OperationResponse.operator!=", 2.0))
            {
                CoreLog.Verbose(
                    string.Format(
                        "OperationResponse.operator!= (one in 2 s, D-147): returns {0}",
                        r));
            }

            return r;
        }
    }

    /// <summary>The verdict of a validation check: OK or why not.</summary>
    public readonly struct ValidationResult : IEquatable<ValidationResult>
    {
        /// <summary>A reusable valid verdict.</summary>
        public static readonly ValidationResult Valid = new ValidationResult(ResponseStatus.Success, "");

        /// <summary>
        /// Private, so the only ways to get a verdict are Valid, the factories and
        /// default(ValidationResult), which has status Success and so counts as valid.
        /// </summary>
        private ValidationResult(ResponseStatus status, string reason)
        {
            if (CoreLog.Due("ValidationResult.ValidationResult", 2.0))
            {
                CoreLog.Verbose(
                    string.Format(
                        "ValidationResult.ValidationResult (one in 2 s, D-147)(status={0}, reason={1})",
                        status,
                        reason));
            }

            Status = status;
            // Null reasons become empty text, as in OperationResponse.
            Reason = reason ?? "";
        }

        /// <summary>True when the check passed.</summary>
        public bool IsValid
        {
            // Only Success is valid; Rejected and Ignored stop a pipeline run.
            get { return Status == ResponseStatus.Success; }
        }

        /// <summary>The verdict kind (Success = valid).</summary>
        public ResponseStatus Status { get; }

        /// <summary>Why it is not valid; empty when valid.</summary>
        public string Reason { get; }

        /// <summary>A failed check with the reason.</summary>
        public static ValidationResult Reject(string reason)
        {
            if (CoreLog.Due("ValidationResult.Reject", 2.0))
            {
                CoreLog.Verbose(
                    "ValidationResult.Reject (one in 2 s, D-147): returns Rejected(reason="
                    + reason
                    + ")");
            }

            // The Rejected status is copied unchanged into the pipeline's response when this
            // verdict stops a run.
            return new ValidationResult(ResponseStatus.Rejected, reason);
        }

        /// <summary>An ignored check with the reason.</summary>
        public static ValidationResult Ignore(string reason)
        {
            if (CoreLog.Due("ValidationResult.Ignore", 2.0))
            {
                CoreLog.Verbose(
                    "ValidationResult.Ignore (one in 2 s, D-147): returns Ignored(reason="
                    + reason
                    + ")");
            }

            // Ignored lets a pipeline say the request was not its concern, as opposed to a
            // refusal.
            return new ValidationResult(ResponseStatus.Ignored, reason);
        }

        /// <summary>Valid when the condition holds, otherwise a rejection.</summary>
        public static ValidationResult RejectUnless(bool condition, string reason)
        {
            if (CoreLog.Due("ValidationResult.RejectUnless", 2.0))
            {
                CoreLog.Verbose(string.Format(
                        "ValidationResult.RejectUnless (one in 2 s, D-147): condition={0} -> ",
                        condition)
                    + (condition ? "Valid" : "Rejected")
                    + " (reason="
                    + reason
                    + ")");
            }

            // For example, RejectUnless(count < 5, "full") with count 7 gives Rejected with reason
            // "full", while count 3 gives the shared Valid.
            if (condition)
            {
                return Valid;
            }

            // Goes through Reject, so its own log gate is checked as well.
            return Reject(reason);
        }

        /// <summary>Valid when the condition holds, otherwise an ignored check.</summary>
        public static ValidationResult IgnoreUnless(bool condition, string reason)
        {
            if (CoreLog.Due("ValidationResult.IgnoreUnless", 2.0))
            {
                CoreLog.Verbose(string.Format(
                        "ValidationResult.IgnoreUnless (one in 2 s, D-147): condition={0} -> ",
                        condition)
                    + (condition ? "Valid" : "Ignored")
                    + " (reason="
                    + reason
                    + ")");
            }

            if (condition)
            {
                return Valid;
            }

            // Same pattern as RejectUnless, but a false condition gives Ignored.
            return Ignore(reason);
        }

        public override string ToString()
        {
            if (CoreLog.Due("ValidationResult.ToString", 2.0))
            {
                CoreLog.Verbose(
                    string.Format(
                        "ValidationResult.ToString (one in 2 s, D-147): status={0}, reason={1}",
                        Status,
                        Reason));
            }

            // A valid verdict prints "Valid" whatever its reason holds.
            if (IsValid)
            {
                return "Valid";
            }

            // An invalid verdict prints status and reason, for example "Ignored: not loaded".
            return string.Format("{0}: {1}", Status, Reason);
        }

        public bool Equals(ValidationResult other)
        {
            // Compares status and reason only, since a verdict carries no value.
            bool r = (Status, Reason).Equals((other.Status, other.Reason));
            if (CoreLog.Due("ValidationResult.Equals", 2.0))
            {
                CoreLog.Verbose(
                    string.Format(
                        "ValidationResult.Equals (one in 2 s, D-147): returns {0}",
                        r));
            }

            return r;
        }

        public override bool Equals(object obj)
        {
            // Anything that is not a boxed ValidationResult, null included, is unequal.
            bool r = obj is ValidationResult && Equals((ValidationResult)obj);
            if (CoreLog.Due("ValidationResult.Equals(object)", 2.0))
            {
                CoreLog.Verbose(
                    string.Format(
                        "ValidationResult.Equals(object) (one in 2 s, D-147): returns {0}",
                        r));
            }

            return r;
        }

        public override int GetHashCode()
        {
            // Hashes the same pair that Equals compares, keeping hashes consistent with equality.
            int r = (Status, Reason).GetHashCode();
            if (CoreLog.Due("ValidationResult.GetHashCode", 2.0))
            {
                CoreLog.Verbose(
                    string.Format(
                        "ValidationResult.GetHashCode (one in 2 s, D-147): returns {0}",
                        r));
            }

            return r;
        }

        public static bool operator ==(ValidationResult left, ValidationResult right)
        {
            // Delegates to the typed Equals, so == and Equals agree.
            bool r = left.Equals(right);
            if (CoreLog.Due("ValidationResult.operator==", 2.0))
            {
                CoreLog.Verbose(
                    string.Format(
                        "ValidationResult.operator== (one in 2 s, D-147): returns {0}",
                        r));
            }

            return r;
        }

        public static bool operator !=(ValidationResult left, ValidationResult right)
        {
            // The exact negation of ==.
            bool r = !left.Equals(right);
            if (CoreLog.Due("ValidationResult.operator!=", 2.0))
            {
                CoreLog.Verbose(
                    string.Format(
                        "ValidationResult.operator!= (one in 2 s, D-147): returns {0}",
                        r));
            }

            return r;
        }
    }
}
