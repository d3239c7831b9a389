namespace FenriRo.Core
{
    using System;
    using System.Collections.Generic;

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
    /// A sealed operation: validators run in the order added, the first
    /// non-Success verdict ends the run, otherwise the decision runs.
    /// <see cref="Trace"/> (if set) reports the outcome.
    /// </summary>
    public sealed class OperationPipeline<TInput, TOutput>
    {
        private readonly Func<TInput, OperationResponse<TOutput>> _decide;
        private readonly string _name;
        /// <summary>
        /// _checks and _names grow together in Validate, so one index gives both a check and its
        /// display name.
        /// </summary>
        private readonly List<Func<TInput, ValidationResult>> _checks =
            new List<Func<TInput, ValidationResult>>();
        private readonly List<string> _names = new List<string>();

        public OperationPipeline(string name, Func<TInput, OperationResponse<TOutput>> decide)
        {
            if (CoreLog.On)
            {
                CoreLog.Verbose(
                    "OperationPipeline.OperationPipeline(name="
                    + CoreLog.Shown(name)
                    + ", decide="
                    + CoreLog.Shown(decide)
                    + ")");
            }

            // A null step in the other constructor also ends up here, and is reported as "decide".
            if (decide == null)
            {
                throw new ArgumentNullException("decide");
            }

            _name = name ?? "pipeline";
            _decide = decide;
        }

        /// <summary>
        /// The step-object form: the step's Run method is used as the decision.
        /// </summary>
        public OperationPipeline(string name, IOperationStep<TInput, TOutput> step)
            : this(name, step != null ? new Func<TInput, OperationResponse<TOutput>>(step.Run) : (Func<TInput, OperationResponse<TOutput>>)null)
        {
        }

        /// <summary>Called with the stop or the pass line of a run.</summary>
        public Action<string> Trace { get; set; }

        /// <summary>
        /// Counts the validators only; the decision is not a step.
        /// </summary>
        public int StepCount
        {
            get { return _checks.Count; }
        }

        public OperationPipeline<TInput, TOutput> Validate(
            string name,
            Func<TInput, ValidationResult> check)
        {
            if (CoreLog.On)
            {
                CoreLog.Verbose(
                    "OperationPipeline.Validate(name="
                    + CoreLog.Shown(name)
                    + ", check="
                    + CoreLog.Shown(check)
                    + ")");
            }

            if (check == null)
            {
                throw new ArgumentNullException("check");
            }

            // An unnamed check is named by its 1-based position, so the third one added becomes
            // "check 3".
            _names.Add(name ?? ("check " + (_checks.Count + 1)));
            _checks.Add(check);
            if (CoreLog.On)
            {
                CoreLog.Verbose("OperationPipeline.Validate: returns " + CoreLog.Shown(this) + " (line 40)");
            }

            // Returns the pipeline itself so Validate calls can be chained.
            return this;
        }

        public OperationResponse<TOutput> Run(TInput input)
        {
            if (CoreLog.Due("OperationPipeline.Run", 2.0))
            {
                CoreLog.Every(
                    "OperationPipeline.Run",
                    2.0,
                    "OperationPipeline.Run(input="
                    + CoreLog.Shown(input)
                    + ")");
            }

            int i;
            for (i = 0; i < _checks.Count; i++)
            {
                // Any verdict other than Success stops the run, Ignored as well as Rejected. A
                // default ValidationResult has status Success, so it passes.
                ValidationResult verdict = _checks[i](input);
                if (!verdict.IsValid)
                {
                    // The verdict's status and reason carry over unchanged, the value is
                    // default(TOutput), and the decision never runs.
                    OperationResponse<TOutput> stopped =
                        new OperationResponse<TOutput>(verdict.Status, default(TOutput), verdict.Reason);
                    if (Trace != null)
                    {
                        // Example line: "craft: stopped at check 2 - Rejected: no room".
                        Trace(_name + ": stopped at " + _names[i] + " - " + stopped);
                    }

                    if (CoreLog.Due("OperationPipeline.Run:53", 2.0))
                    {
                        CoreLog.Every("OperationPipeline.Run:53", 2.0, "OperationPipeline.Run: returns " + CoreLog.Shown(stopped) + " (line 53)");
                    }
                    return stopped;
                }
            }

            // Reached only when every check passed, or when no checks were added.
            OperationResponse<TOutput> response = _decide(input);
            if (Trace != null)
            {
                Trace(_name + ": " + _checks.Count + " checks passed - " + response);
            }

            if (CoreLog.Due("OperationPipeline.Run:57", 2.0))
            {
                CoreLog.Every("OperationPipeline.Run:57", 2.0, "OperationPipeline.Run: returns " + CoreLog.Shown(response) + " (line 57)");
            }

            return response;
        }
    }
}
