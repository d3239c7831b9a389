using System;
using System.Collections.Generic;

namespace FenriRo.Core
{
    /// <summary>
    /// Chain of Responsibility: "may I do this?" as an ordered chain of
    /// checks. Valid passes the request on; Ignored/Rejected stops it and
    /// carries the reason. A new situation is one more check appended in
    /// order; nothing already in the chain is repeated or reordered.
    /// </summary>
    public interface IOperationStep<in TInput, TOutput>
    {
        /// <summary>
        /// Every step answers the same question, so the one that refused and the
        /// one that let it through can be logged the same way (GRASP Polymorphism).
        /// </summary>
        OperationResponse<TOutput> Run(TInput input);
    }

    /// <summary>
    /// Checks run in the order appended, then the decision; the first check that does not pass ends
    /// the run without calling the ones after it.
    /// </summary>
    public sealed class OperationPipeline<TInput, TOutput>
    {
        private readonly string _name;
        private readonly Func<TInput, OperationResponse<TOutput>> _decide;

        /// <summary>
        /// Called with one line after every run, also when every check
        /// passed. Off when it is null.
        /// </summary>
        public Action<string> Trace { get; set; }

        private readonly List<string> _names = new List<string>();
        private readonly List<Func<TInput, ValidationResult>> _checks = new List<Func<TInput, ValidationResult>>();

        /// <param name="name">Used only in the Trace lines it writes.</param>
        /// <param name="decide">
        /// Runs after every check has passed: Success for something a feature
        /// may do, <see cref="ResponseStatus.Ignored"/> for a completed negative
        /// answer.
        /// </param>
        public OperationPipeline(string name, Func<TInput, OperationResponse<TOutput>> decide)
        {
            if (decide == null) { throw new ArgumentNullException("decide"); }
            _name = name ?? "pipeline";
            _decide = decide;
        }

        /// <summary>
        /// The same, with the decision made by a step rather than a lambda.
        /// </summary>
        public OperationPipeline(string name, IOperationStep<TInput, TOutput> step)
            : this(name, step != null ? (Func<TInput, OperationResponse<TOutput>>)step.Run : null)
        {
        }

        /// <summary>How many checks have been appended with <see cref="Validate"/>. Checks only; the decision is <see cref="Run"/>'s and not one of them.</summary>
        public int StepCount { get { return _checks.Count; } }

        /// <summary>
        /// Append one check. <paramref name="name"/> is used only in the
        /// Trace line that names what stopped a run, so a stop can be told
        /// apart without reading the code.
        /// </summary>
        public OperationPipeline<TInput, TOutput> Validate(string name, Func<TInput, ValidationResult> check)
        {
            if (check == null) { throw new ArgumentNullException("check"); }
            // An unnamed check is named by its place, e.g. "check 3" for the third appended.
            _names.Add(name ?? ("check " + (_checks.Count + 1)));
            _checks.Add(check);
            return this;
        }

        /// <summary>
        /// Run the checks in the order they were appended. The first check
        /// that does not pass ends the run with its status and reason, and
        /// the trace names that check. The decision runs only when every
        /// check has passed.
        /// </summary>
        public OperationResponse<TOutput> Run(TInput input)
        {
            for (int i = 0; i < _checks.Count; i++)
            {
                // A check that throws is not caught here; the exception reaches the caller of Run.
                ValidationResult v = _checks[i](input);
                if (!v.IsValid)
                {
                    // A stop carries the check's status and reason with the default value, never a
                    // partial output.
                    var stopped = new OperationResponse<TOutput>(v.Status, default(TOutput), v.Reason);
                    if (Trace != null) { Trace(_name + ": stopped at " + _names[i] + " - " + stopped.ToString()); }
                    return stopped;
                }
            }
            OperationResponse<TOutput> result = _decide(input);
            // The pass line is written whatever the decision answers, so a run always leaves one
            // trace line.
            if (Trace != null) { Trace(_name + ": " + _checks.Count + " checks passed - " + result.ToString()); }
            return result;
        }
    }
}
