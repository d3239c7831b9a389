using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using FenriRo.Common;
using FenriRo.Features.Diagnostics.Contracts;
using FenriRo.Features.Diagnostics.Domain;
using FenriRo.Features.Diagnostics.Infrastructure;
using UnityEngine;

namespace FenriRo.Features.Diagnostics.Domain
{
    /// <summary>The keep-last-N ring behind the standing feed. Pure data work on purpose: no clock, no Unity, no file.
    /// When the ring is full, the oldest item is let go.</summary>
    internal sealed class FlightRing<T>
    {
        private readonly T[] _items;
        private int _next;

        internal FlightRing(int capacity)
        {
            if (FenriRo.Core.CoreLog.IsOn())
            {
                FenriRo.Core.CoreLog.Verbose("FlightRing.FlightRing(capacity=" + FenriRo.Core.CoreLog.Shown(capacity) + ")");
            }
            // A capacity below one is refused because every index is taken modulo the array
            // length, and a zero length would divide by zero.
            if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "a ring keeps at least one item");
            _items = new T[capacity];
        }

        /// <summary>How many items the ring keeps at once.</summary>
        internal int Capacity => _items.Length;

        /// <summary>How many items it holds right now.</summary>
        internal int Count { get; private set; }

        /// <summary>The most recent item, or the type's default when the ring holds nothing yet.</summary>
        internal T Newest => Count == 0 ? default! : _items[(_next - 1 + _items.Length) % _items.Length];

        /// <summary>Store one item and, when the ring is full, let the oldest one go. The returned value says how full the ring is
        /// after this item - the caller does not have to read <see cref="Count" /> again.</summary>
        internal int Add(T item)
        {
            // Due and Every keep their windows in separate tables. When Due lets a key through,
            // Every on the same key is checked against its own last write.
            if (FenriRo.Core.CoreLog.Due("FlightRing.Add", 2) != false)
            {
                FenriRo.Core.CoreLog.Every("FlightRing.Add", 2, "FlightRing.Add(item=" + FenriRo.Core.CoreLog.Shown(item) + ")");
            }
            // Writing at _next overwrites the oldest item once the ring is full. That is how the
            // oldest is let go; there is no separate removal step.
            _items[_next] = item;
            _next = (_next + 1) % _items.Length;
            // Count stops at the capacity, so once the ring first fills it stays equal to Capacity
            // on every later add.
            if (Count < _items.Length) Count++;
            var count = Count;
            if (FenriRo.Core.CoreLog.Due("FlightRing.Add:52", 2) != false)
            {
                FenriRo.Core.CoreLog.Every("FlightRing.Add:52", 2, "FlightRing.Add: returns " + FenriRo.Core.CoreLog.Shown(count) + " (line 52)");
            }
            return count;
        }

        /// <summary>A copy of what the ring holds, oldest first. <paramref name="keep" />, when given, gathers only the items it
        /// returns true for.</summary>
        internal List<T> Items(Func<T, bool>? keep = null)
        {
            if (FenriRo.Core.CoreLog.Due("FlightRing.Items", 2) != false)
            {
                FenriRo.Core.CoreLog.Every("FlightRing.Items", 2, "FlightRing.Items(keep=" + FenriRo.Core.CoreLog.Shown(keep) + ")");
            }
            var list = new List<T>(Count);
            for (var i = 0; i < Count; i++)
            {
                // Walks from the oldest slot. _next minus Count is where the oldest item sits, and
                // adding the length keeps the value non-negative before the modulo. With capacity
                // 3, after adding a, b, c, d the array is [d, b, c] and _next is 1, so i = 0, 1, 2
                // read slots 1, 2, 0 and give b, c, d.
                var item = _items[(_next - Count + i + _items.Length) % _items.Length];
                if (keep == null || keep(item)) list.Add(item);
            }

            if (FenriRo.Core.CoreLog.Due("FlightRing.Items:69", 2) != false)
            {
                FenriRo.Core.CoreLog.Every("FlightRing.Items:69", 2, "FlightRing.Items: returns " + FenriRo.Core.CoreLog.Shown(list) + " (line 69)");
            }
            return list;
        }
    }
}
namespace FenriRo.Features.Diagnostics.Domain
{
    /// <summary>One standing sample: where it is, how fast, and the facts pulled for this moment.</summary>
    internal readonly struct FlightSample
    {
        internal FlightSample(double time, double x, double y, double z, double speed, string facts)
        {
            if (FenriRo.Core.CoreLog.Due("FlightSample.FlightSample", 2) != false)
            {
                FenriRo.Core.CoreLog.Every("FlightSample.FlightSample", 2, "FlightSample.FlightSample(time=" + FenriRo.Core.CoreLog.Shown(time) + ", x=" + FenriRo.Core.CoreLog.Shown(x) + ", y=" + FenriRo.Core.CoreLog.Shown(y) + ", z=" + FenriRo.Core.CoreLog.Shown(z) + ", speed=" + FenriRo.Core.CoreLog.Shown(speed) + ", facts=" + FenriRo.Core.CoreLog.Shown(facts) + ")");
            }
            Time = time;
            X = x;
            Y = y;
            Z = z;
            Speed = speed;
            // Facts is never null; a null argument is stored as "".
            Facts = facts ?? "";
        }

        internal double Time { get; }
        internal double X { get; }
        internal double Y { get; }
        internal double Z { get; }
        internal double Speed { get; }
        internal string Facts { get; }
    }
}
namespace FenriRo.Features.Diagnostics.Domain
{
    /// <summary>Pure decisions of the recorder, free of Unity, BepInEx and IO.</summary>
    internal static class TriggerRules
    {
        /// <summary>Drake's Test Lab names its log source this way and sends the reset line through it.</summary>
        internal const string LabSource = "DrakesTestLab";

        /// <summary>The exact line the lab logs when a test state is reset.</summary>
        internal const string LabReset = "Test state reset.";

        /// <summary>The lab's result line: "Test ", the title, ": Passed" or ": Failed", and optionally " - " followed by the
        /// reason.</summary>
        private static readonly System.Text.RegularExpressions.Regex LabResult =
            new System.Text.RegularExpressions.Regex(@"^Test (?<test>\S.*?): (?<result>Passed|Failed)(?: - (?<why>.*))?$",
                System.Text.RegularExpressions.RegexOptions.Singleline
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(200));

        /// <summary>Reads one of the lab's result lines. From the lab's source only and only where <see cref="LabResult" /> holds, so
        /// other lines never count as a result.</summary>
        internal static bool TryLabResult(string? source, string? text, out string? test,
                                          out bool failed, out string? why)
        {
            if (FenriRo.Core.CoreLog.IsOn()) FenriRo.Core.CoreLog.Verbose("TriggerRules.TryLabResult(source=" + FenriRo.Core.CoreLog.Shown(source) + ", text=" + FenriRo.Core.CoreLog.Shown(text) + ")");
            test = null;
            failed = false;
            why = null;
            // The source is compared exactly and with case. Lines from any other source, and empty
            // text, are never a result.
            if (source != LabSource || string.IsNullOrEmpty(text))
            {
                // test is still null here, so this always returns false.
                var matched = test != null;
                if (FenriRo.Core.CoreLog.IsOn()) FenriRo.Core.CoreLog.Verbose("TriggerRules.TryLabResult: returns " + FenriRo.Core.CoreLog.Shown(matched) + " (line 34)");
                return matched;
            }

            System.Text.RegularExpressions.Match match;
            try
            {
                // The line is trimmed before matching, so leading or trailing whitespace does not
                // stop a match. With Singleline, the dot also matches newlines, so a reason may
                // span several lines.
                match = LabResult.Match(text!.Trim());
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
            {
                // A match that runs past the 200 ms timeout counts as no result instead of
                // throwing to the caller.
                test = null;
                var matched = test != null;
                if (FenriRo.Core.CoreLog.IsOn()) FenriRo.Core.CoreLog.Verbose("TriggerRules.TryLabResult: returns " + FenriRo.Core.CoreLog.Shown(matched) + " (line 44)");
                return matched;
            }

            if (!match.Success)
            {
                var matched = test != null;
                if (FenriRo.Core.CoreLog.IsOn()) FenriRo.Core.CoreLog.Verbose("TriggerRules.TryLabResult: returns " + FenriRo.Core.CoreLog.Shown(matched) + " (line 49)");
                return matched;
            }

            // The title group is lazy, so it ends at the first ": Passed" or ": Failed" that lets
            // the rest match. "Test a: Passed - b: Failed" gives title "a", Passed, and reason "b:
            // Failed".
            test = match.Groups["test"].Value;
            // Matching is case-sensitive and the group holds only "Passed" or "Failed", so false
            // here always means Passed.
            failed = match.Groups["result"].Value == "Failed";
            // On a match, the reason is "" rather than null when no " - " part follows.
            why = match.Groups["why"].Success ? match.Groups["why"].Value : "";
            var parsed = test != null;
            if (FenriRo.Core.CoreLog.IsOn())
            {
                FenriRo.Core.CoreLog.Verbose("TriggerRules.TryLabResult: returns " + FenriRo.Core.CoreLog.Shown(parsed) + " (line 55)");
            }

            return parsed;
        }

        /// <summary>True when the line is the lab's reset line from the lab's source.</summary>
        internal static bool IsLabReset(string? source, string? text)
        {
            // As in TryLabResult, the text is trimmed but compared with case, and the source must
            // match exactly.
            return source == LabSource && text != null && text.Trim() == LabReset;
        }

        /// <summary>Keeps a reason safe for a file name: ASCII letters and digits only, lowercased, runs of anything else become a
        /// single "-", and the result stops at <paramref name="max" />. Anything else - slashes, quotes, commas - would let the
        /// player's own text shape a file name. An empty result becomes "dump".</summary>
        internal static string Slug(string? reason, int max = 40)
        {
            if (FenriRo.Core.CoreLog.Due("TriggerRules.Slug", 2) != false)
            {
                FenriRo.Core.CoreLog.Every("TriggerRules.Slug", 2, "TriggerRules.Slug(reason=" + FenriRo.Core.CoreLog.Shown(reason) + ", max=" + FenriRo.Core.CoreLog.Shown(max) + ")");
            }
            var built = new System.Text.StringBuilder();
            var pendingDash = false;
            foreach (var c in reason ?? "")
            {
                // char.IsLetterOrDigit also accepts non-ASCII letters and digits, and the check
                // below 128 keeps only ASCII ones. Lowercasing with the invariant culture avoids
                // culture-specific mappings.
                if (char.IsLetterOrDigit(c) && c < 128)
                {
                    built.Append(char.ToLowerInvariant(c));
                    pendingDash = false;
                }
                else if (!pendingDash && built.Length > 0)
                {
                    built.Append('-');
                    pendingDash = true;
                }

                // This is checked after each append, so the built text reaches max at most. A cut
                // can land just after a dash, which the trim below removes.
                if (built.Length >= max) break;
            }

            // Trimming drops a trailing dash. For example, "Boom! Pipe/Burst." builds
            // "boom-pipe-burst-" and ends as "boom-pipe-burst".
            var text = built.ToString().Trim('-');
            // A null, empty or all-punctuation reason such as "!!!" leaves nothing, so "dump" is
            // used and the result is never empty.
            var slug = text.Length == 0 ? "dump" : text;
            if (FenriRo.Core.CoreLog.Due("TriggerRules.Slug:88", 2) != false)
            {
                FenriRo.Core.CoreLog.Every("TriggerRules.Slug:88", 2, "TriggerRules.Slug: returns " + FenriRo.Core.CoreLog.Shown(slug) + " (line 88)");
            }
            return slug;
        }

        /// <summary>The first line of a value, cut at <paramref name="max" /> with an ellipsis.</summary>
        internal static string Short(string? text, int max)
        {
            if (FenriRo.Core.CoreLog.IsOn()) FenriRo.Core.CoreLog.Verbose("TriggerRules.Short(text=" + FenriRo.Core.CoreLog.Shown(text) + ", max=" + FenriRo.Core.CoreLog.Shown(max) + ")");
            // Only the first line is kept. The carriage return of a CRLF line is dropped so it is
            // neither counted nor shown.
            var first = (text ?? "").Split('\n')[0].TrimEnd('\r');
            // The cut keeps max characters and then adds "...", so the result can be three
            // characters longer than max: "abcdefg" with max 5 gives "abcde...". Math.Max keeps a
            // negative max from reaching Substring, which would throw.
            var shortened = first.Length <= max ? first : first.Substring(0, System.Math.Max(0, max)) + "...";
            if (FenriRo.Core.CoreLog.IsOn())
            {
                FenriRo.Core.CoreLog.Verbose("TriggerRules.Short: returns " + FenriRo.Core.CoreLog.Shown(shortened) + " (line 96)");
            }

            return shortened;
        }
    }
}
namespace FenriRo.Features.Diagnostics.Contracts
{
    /// <summary>The flight recorder's surface toward the mods. The calling mod is found from the calling assembly, so each mod's
    /// calls are recorded under its own name.</summary>
    public static class FlightRecorder
    {
        /// <summary>The path of the last dump, or null when none was written.</summary>
        public static string? LastDumpPath => FlightHost.LastDumpPath;

        /// <summary>How many items are tracked right now.</summary>
        public static int TrackedCount => FlightHost.TrackedCount;

        /// <summary>Track one item under a label.</summary>
        /// <param name="label">a word that says what this is</param>
        /// <param name="facts">describes what the item is doing; may be null</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool Track(Component target, string label, Func<string>? facts = null)
        {
            // NoInlining keeps this method as its own frame, so GetCallingAssembly names the mod
            // that called it and not the mod's caller. Without the attribute, calls could be filed
            // under the wrong mod.
            return FlightHost.Track(ModContexts.For(Assembly.GetCallingAssembly()), target, label, facts);
        }

        /// <summary>Forget a tracked item.</summary>
        public static bool Untrack(Component target)
        {
            // No mod context is passed here, so this entry point needs neither NoInlining nor the
            // calling-assembly lookup.
            return FlightHost.Untrack(target);
        }

        /// <summary>Record a note on the standing feed.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool Note(string text)
        {
            return FlightHost.Note(ModContexts.For(Assembly.GetCallingAssembly()).Name, text);
        }

        /// <summary>Write a dump now. Returns its path, or null when nothing was written.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string? Dump(string reason)
        {
            return FlightHost.DumpNow(ModContexts.For(Assembly.GetCallingAssembly()).Name, reason);
        }
    }
}
namespace FenriRo.Core
{
    /// <summary>The architecture's version and its tag.</summary>
    internal static class Architecture
    {
        /// <summary>The architecture's version.</summary>
        internal const int Version = 1;

        /// <summary>The architecture as a tag, for logs and dumps.</summary>
        internal static readonly string Tag = "FenriRo-FENSARO-SPEC-V1";
    }

    /// <summary>Routes work orders to handlers keyed by the command TYPE.
    /// One handler per type; registering a type again replaces the earlier handler.</summary>
    public sealed class CommandDispatcher
    {
        /// <summary>
        /// The values are object because each route carries its own TResult. Each one is a Func
        /// from ICommand of that result to OperationResponse of it, built in Register.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<System.Type, object> _handlers = new System.Collections.Generic.Dictionary<System.Type, object>();
        private readonly System.Action<string> _trace;

        /// <summary>A dispatcher with no trace sink: registrations and results then go to the core trace only.</summary>
        public CommandDispatcher() : this((System.Action<string>)null)
        {
            if (FenriRo.Core.CoreLog.On)
            {
                FenriRo.Core.CoreLog.Verbose("CommandDispatcher.CommandDispatcher(): trace=<none>");
            }
        }

        /// <summary>A dispatcher that traces registrations and results into <paramref name="trace" />.</summary>
        public CommandDispatcher(System.Action<string> trace)
        {
            if (FenriRo.Core.CoreLog.On)
            {
                FenriRo.Core.CoreLog.Verbose("CommandDispatcher.CommandDispatcher(trace=" + ((trace == null) ? "<none>" : "<set>") + ")");
            }

            _trace = trace;
        }

        /// <summary>Registered command types.</summary>
        public int Count => _handlers.Count;

        /// <summary>Whether a handler is registered for <paramref name="commandType" />.</summary>
        public bool Handles(System.Type commandType)
        {
            // A null type answers false instead of reaching ContainsKey, which throws on a null
            // key.
            var handled = commandType != null && _handlers.ContainsKey(commandType);
            if (FenriRo.Core.CoreLog.Due("CommandDispatcher.Handles", 2) != false)
            {
                FenriRo.Core.CoreLog.Verbose(string.Format(
                    "CommandDispatcher.Handles (one in 2 s, D-147): type={0} -> {1}", (commandType != null ? commandType.Name : null) ?? "<none>",
                    handled));
            }

            return handled;
        }

        /// <summary>Registers the handler for its command type and returns whether that type is handled afterwards.</summary>
        public bool Register<TCommand, TResult>(ICommandHandler<TCommand, TResult> handler) where TCommand : ICommand<TResult>
        {
            if (FenriRo.Core.CoreLog.On)
            {
                FenriRo.Core.CoreLog.Verbose("CommandDispatcher.Register(handler=" + FenriRo.Core.CoreLog.Shown(handler) + ")");
            }

            if (handler == null) throw new ArgumentNullException(nameof(handler));
            System.Func<ICommand<TResult>, OperationResponse<TResult>> route =
                c => handler.Handle((TCommand)c);
            // This is checked before the store so the trace can tell a replacement from a first
            // registration.
            var replaced = _handlers.ContainsKey(typeof(TCommand));
            _handlers[typeof(TCommand)] = route;
            Trace((replaced ? "CommandDispatcher: replaced the handler of "
                    : "CommandDispatcher: registered the handler of ") + typeof(TCommand).Name
                + string.Format(" ({0} command types)", _handlers.Count));
            // This is always true after the store above. It is read through Handles so the result
            // matches what callers later see.
            var handled = Handles(typeof(TCommand));
            if (FenriRo.Core.CoreLog.On)
            {
                FenriRo.Core.CoreLog.Verbose("CommandDispatcher.Register: returns " + FenriRo.Core.CoreLog.Shown(handled) + " (line 30)");
            }

            return handled;
        }

        /// <summary>Hands the command to its handler. Every failure comes back as a Failed <see cref="OperationResponse{TResult}" />:
        /// no command, unregistered types, the wrong result type for the command, and exceptions thrown by the handler.</summary>
        public OperationResponse<TResult> Dispatch<TResult>(ICommand<TResult> command)
        {
            if (FenriRo.Core.CoreLog.On)
            {
                FenriRo.Core.CoreLog.Verbose("CommandDispatcher.Dispatch(command=" + FenriRo.Core.CoreLog.Shown(command) + ")");
            }

            // A null command never reaches Route, where GetType would throw; it is traced under
            // the name "null".
            var response = command == null
                ? Done("null", OperationResponse<TResult>.Failed("no command given"))
                : Route(command);
            if (FenriRo.Core.CoreLog.On)
            {
                FenriRo.Core.CoreLog.Verbose("CommandDispatcher.Dispatch: returns " + FenriRo.Core.CoreLog.Shown(response));
            }

            return response;
        }

        private OperationResponse<TResult> Route<TResult>(ICommand<TResult> command)
        {
            var type = command.GetType();
            // The lookup uses the command's runtime type exactly, so a command whose type derives
            // from a registered command type finds no handler.
            _handlers.TryGetValue(type, out var entry);
            // Each stored route is typed for the TResult it was registered with. When the same
            // command type is dispatched as an ICommand of another result type, this cast gives
            // null and the reply says the handler answers another result type.
            var route = entry as System.Func<ICommand<TResult>, OperationResponse<TResult>>;
            var response = entry == null
                ? Done(type.Name, OperationResponse<TResult>.Failed("no handler registered for " + type.Name))
                : route == null
                    ? Done(type.Name, OperationResponse<TResult>.Failed(
                        "the handler of " + type.Name + " answers another result type"))
                    : Run(type, route, command);
            if (FenriRo.Core.CoreLog.On)
            {
                FenriRo.Core.CoreLog.Verbose("CommandDispatcher.Route: type=" + type.Name + ", handler=" + ((entry == null) ? "<none>" : "<set>") + ", returns " + FenriRo.Core.CoreLog.Shown(response));
            }

            return response;
        }

        private OperationResponse<TResult> Run<TResult>(
            System.Type type,
            System.Func<ICommand<TResult>, OperationResponse<TResult>> route,
            ICommand<TResult> command)
        {
            OperationResponse<TResult> response;
            try
            {
                response = Done(type.Name, route(command));
            }
            catch (System.InvalidCastException cast)
            {
                FenriRo.Core.CoreLog.Verbose("CommandDispatcher.Run: " + cast.GetType().FullName + " in the handler of " + type.Name + ": " + cast.Message + " - answering Failed");
                response = Done(type.Name, OperationResponse<TResult>.Failed(
                    "handler of " + type.Name + " got the wrong command type: " + cast.Message));
            }
            catch (System.Exception error)
            {
                FenriRo.Core.CoreLog.Verbose("CommandDispatcher.Run: " + error.GetType().FullName + " in the handler of " + type.Name + ": " + error.Message + " - answering Failed");
                response = Done(type.Name, OperationResponse<TResult>.Failed(
                    "handler of " + type.Name + " threw " + error.GetType().Name + ": " + error.Message));
            }

            if (FenriRo.Core.CoreLog.On)
            {
                FenriRo.Core.CoreLog.Verbose("CommandDispatcher.Run: returns " + FenriRo.Core.CoreLog.Shown(response));
            }

            return response;
        }

        private OperationResponse<TResult> Done<TResult>(string command, OperationResponse<TResult> response)
        {
            if (FenriRo.Core.CoreLog.On)
            {
                FenriRo.Core.CoreLog.Verbose("CommandDispatcher.Done(command=" + FenriRo.Core.CoreLog.Shown(command) + ", response=" + FenriRo.Core.CoreLog.Shown(response) + ")");
            }

            // Each dispatch path passes through Done exactly once, so the sink gets one result
            // line per dispatch, including a null command.
            Trace(string.Format("CommandDispatcher: {0} -> {1}", command, response));
            if (FenriRo.Core.CoreLog.On)
            {
                FenriRo.Core.CoreLog.Verbose("CommandDispatcher.Done: returns " + FenriRo.Core.CoreLog.Shown(response) + " (line 63)");
            }

            return response;
        }

        private void Trace(string line)
        {
            // Without a sink, lines go to the core trace, and only while that trace is on.
            if (_trace != null) _trace(line);
            else if (FenriRo.Core.CoreLog.On) FenriRo.Core.CoreLog.Verbose(line + " (no trace sink)");
        }
    }

    /// <summary>Starts and stops registered features according to their gates.
    /// Tolerant: a feature whose gate or Start/Stop throws, or whose Start/Stop does not finish, is traced and left as it is,
    /// and the rest keep going.</summary>
    public sealed class FeatureRegistry
    {
        private const bool BrokenGateIsOn = false;

        /// <summary>What a Start or Stop that throws counts as: not finished, so the feature is retried on the next refresh.</summary>
        private const bool ThrownMeansFinished = false;

        private readonly System.Collections.Generic.List<IFeature> _features = new System.Collections.Generic.List<IFeature>();
        /// <summary>
        /// This set ignores case to match the duplicate check in Add. An id that differs only in
        /// case can neither register twice nor hold two running states.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _running = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private readonly System.Action<string> _trace;

        /// <summary>A registry with no trace sink: switches and failures then go to the core trace only.</summary>
        public FeatureRegistry() : this((System.Action<string>)null)
        {
            if (FenriRo.Core.CoreLog.On)
            {
                FenriRo.Core.CoreLog.Verbose("FeatureRegistry.FeatureRegistry(): trace=<none>");
            }
        }

        /// <summary>A registry that traces switches and failures into <paramref name="trace" />.</summary>
        public FeatureRegistry(System.Action<string> trace)
        {
            if (FenriRo.Core.CoreLog.On)
            {
                FenriRo.Core.CoreLog.Verbose("FeatureRegistry.FeatureRegistry(trace=" + ((trace == null) ? "<none>" : "<set>") + ")");
            }

            _trace = trace;
        }

        /// <summary>How many features are registered.</summary>
        public int Count => _features.Count;

        /// <summary>The registered features, in registration order.</summary>
        public System.Collections.Generic.IReadOnlyList<IFeature> All => _features;

        /// <summary>Whether the feature <paramref name="id" /> runs right now.</summary>
        public bool IsRunning(string id)
        {
            // A null id answers false instead of being looked up.
            var running = id != null && _running.Contains(id);
            if (FenriRo.Core.CoreLog.Due("FeatureRegistry.IsRunning", 2) != false)
            {
                FenriRo.Core.CoreLog.Verbose(string.Format(
                    "FeatureRegistry.IsRunning (one in 2 s, D-147): id={0} -> {1}", id ?? "<none>",
                    running));
            }

            return running;
        }

        /// <summary>The outcome of switching one feature.</summary>
        private enum Switched
        {
            /// <summary>Already at the wanted state - nothing to do.</summary>
            None,

            /// <summary>The feature was switched.</summary>
            Changed,
            /// <summary>The feature refused the switch.</summary>
            Failed
        }

        /// <summary>Registers one feature. Null features, empty ids and duplicate ids (ids compare without case) are rejected.</summary>
        public OperationResponse<int> Add(IFeature feature)
        {
            if (FenriRo.Core.CoreLog.Due("FeatureRegistry.Add", 2) != false)
            {
                FenriRo.Core.CoreLog.Every("FeatureRegistry.Add", 2, "FeatureRegistry.Add(feature=" + FenriRo.Core.CoreLog.Shown(feature) + ")");
            }

            OperationResponse<int> noFeature;
            OperationResponse<int> duplicate;
            if (feature == null)
            {
                noFeature = OperationResponse<int>.Rejected("null feature");
                if (FenriRo.Core.CoreLog.Due("FeatureRegistry.Add:31", 2) != false)
                {
                    FenriRo.Core.CoreLog.Every("FeatureRegistry.Add:31", 2, "FeatureRegistry.Add: returns " + FenriRo.Core.CoreLog.Shown(noFeature) + " (line 31)");
                }
                return noFeature;
            }

            OperationResponse<int> noId;
            // An empty id is refused because the running set is keyed by id.
            if (string.IsNullOrEmpty(feature.Id))
            {
                noId = OperationResponse<int>.Rejected("feature without an id");
                if (FenriRo.Core.CoreLog.Due("FeatureRegistry.Add:32", 2) != false)
                {
                    FenriRo.Core.CoreLog.Every("FeatureRegistry.Add:32", 2, "FeatureRegistry.Add: returns " + FenriRo.Core.CoreLog.Shown(noId) + " (line 32)");
                }
                return noId;
            }

            foreach (var existing in _features)
            {
                // This is a linear scan over the registered features, with ids compared without
                // case, the same as the running set.
                if (string.Equals(existing.Id, feature.Id, System.StringComparison.OrdinalIgnoreCase))
                {
                    duplicate = OperationResponse<int>.Rejected("duplicate feature id '" + feature.Id + "'");
                    if (FenriRo.Core.CoreLog.Due("FeatureRegistry.Add:34", 2) != false)
                    {
                        FenriRo.Core.CoreLog.Every("FeatureRegistry.Add:34", 2, "FeatureRegistry.Add: returns " + FenriRo.Core.CoreLog.Shown(duplicate) + " (line 34)");
                    }
                    return duplicate;
                }
            }

            _features.Add(feature);
            Trace(string.Format(
                "FeatureRegistry: added '{0}' ({1} features)", feature.Id, _features.Count));
            // The reply carries the new number of registered features, for example 3 after the
            // third successful add.
            var added = OperationResponse<int>.Success(_features.Count);
            if (FenriRo.Core.CoreLog.Due("FeatureRegistry.Add:37", 2) != false)
            {
                FenriRo.Core.CoreLog.Every("FeatureRegistry.Add:37", 2, "FeatureRegistry.Add: returns " + FenriRo.Core.CoreLog.Shown(added) + " (line 37)");
            }

            return added;
        }

        /// <summary>Switches every feature to where its gate stands right now; features already at that state are left alone.
        /// The reply names the features that refused.</summary>
        public OperationResponse<int> Refresh()
        {
            if (FenriRo.Core.CoreLog.Due("FeatureRegistry.Refresh", 2) != false)
            {
                FenriRo.Core.CoreLog.Every("FeatureRegistry.Refresh", 2, string.Format("FeatureRegistry.Refresh(features={0})", _features.Count));
            }

            var changed = 0;
            string? failedIds = null;
            // One refusing feature does not stop the loop. Every feature is tried in registration
            // order, and the refused ids are joined with ", ".
            foreach (var feature in _features)
            {
                var outcome = SwitchIfChanged(feature);
                if (outcome == Switched.Changed) changed++;
                else if (outcome == Switched.Failed) failedIds = failedIds == null ? feature.Id : failedIds + ", " + feature.Id;
            }

            var summary = changed == 0
                ? "no change"
                : string.Format("{0} feature(s) switched", changed);
            // When any feature refuses, the reply is Failed and carries only the refused ids. How
            // many others switched in the same pass is not reported.
            var response = failedIds == null
                ? OperationResponse<int>.Success(changed, summary)
                : OperationResponse<int>.Failed("could not switch: " + failedIds);
            if (FenriRo.Core.CoreLog.Due("FeatureRegistry.Refresh:returns", 2) != false)
            {
                FenriRo.Core.CoreLog.Every("FeatureRegistry.Refresh:returns", 2, "FeatureRegistry.Refresh: returns " + FenriRo.Core.CoreLog.Shown(response));
            }

            return response;
        }

        /// <summary>Switches one feature when its gate differs from its running state. A failed switch leaves the running state as
        /// it was, so the next refresh tries again.</summary>
        private Switched SwitchIfChanged(IFeature f)
        {
            // A gate that throws reads as off. A feature that is running when its gate starts
            // throwing is therefore stopped on this refresh.
            var want = SafeGate(f);
            // The running state is the registry's own record, not something asked of the feature.
            // It changes only after Start or Stop reports it finished.
            var running = _running.Contains(f.Id);
            Switched switched;
            // Start and Stop are called only on a transition. A feature whose gate matches its
            // recorded state is not called at all.
            if (want == running)
            {
                switched = Switched.None;
            }
            else if (!Run(f, want))
            {
                switched = Switched.Failed;
            }
            else
            {
                if (want)
                    _running.Add(f.Id);
                else
                    _running.Remove(f.Id);

                Trace("FeatureRegistry: '" + f.Id + "' " + (want ? "started" : "stopped"));
                switched = Switched.Changed;
            }

            if (FenriRo.Core.CoreLog.Due("FeatureRegistry.SwitchIfChanged", 2) != false)
            {
                FenriRo.Core.CoreLog.Verbose(
                    string.Format("FeatureRegistry.SwitchIfChanged (one in 2 s, D-147): id={0}, want={1}, running={2} ", f.Id, want,
                        running) +
                    string.Format("-> {0}", switched));
            }

            return switched;
        }

        /// <summary>Stops every feature that is running and removes it from the running set. Features already stopped are untouched;
        /// the reply names the features that refused.</summary>
        public OperationResponse<int> StopAll()
        {
            if (FenriRo.Core.CoreLog.On)
            {
                FenriRo.Core.CoreLog.Verbose("FeatureRegistry.StopAll()");
            }

            var stopped = 0;
            string? failedIds = null;
            foreach (var feature in _features)
            {
                // Only features the registry recorded as running are stopped; a feature never
                // started is not called.
                if (!_running.Contains(feature.Id)) continue;
                if (!Run(feature, false))
                {
                    // A feature that refuses to stop stays in the running set, so a later StopAll
                    // or Refresh can try it again.
                    failedIds = failedIds == null ? feature.Id : failedIds + ", " + feature.Id;
                    continue;
                }

                _running.Remove(feature.Id);
                stopped++;
            }

            // As in Refresh, a partial failure replies Failed without the count of features that
            // did stop.
            if (failedIds != null)
            {
                var response = OperationResponse<int>.Failed("could not stop: " + failedIds);
                if (FenriRo.Core.CoreLog.On)
                {
                    FenriRo.Core.CoreLog.Verbose("FeatureRegistry.StopAll: returns " + FenriRo.Core.CoreLog.Shown(response) + " (line 75)");
                }

                return response;
            }

            {
                var response = OperationResponse<int>.Success(stopped);
                if (FenriRo.Core.CoreLog.On)
                {
                    FenriRo.Core.CoreLog.Verbose("FeatureRegistry.StopAll: returns " + FenriRo.Core.CoreLog.Shown(response) + " (line 76)");
                }

                return response;
            }
        }

        /// <summary>Reads a gate, treating a throw as off and tracing it.</summary>
        private bool SafeGate(IFeature f)
        {
            if (FenriRo.Core.CoreLog.Due("FeatureRegistry.SafeGate", 2) != false)
            {
                FenriRo.Core.CoreLog.Every("FeatureRegistry.SafeGate", 2, "FeatureRegistry.SafeGate(f=" + FenriRo.Core.CoreLog.Shown(f) + ")");
            }

            bool enabled;
            try
            {
                enabled = f.IsEnabled();
            }
            catch (System.Exception error)
            {
                Trace("FeatureRegistry: gate of '" + f.Id + "' threw " + error.GetType().Name + ": " + error.Message + " - treated as off");
                enabled = false;
            }
            if (FenriRo.Core.CoreLog.Due("FeatureRegistry.SafeGate:89", 2) != false)
            {
                FenriRo.Core.CoreLog.Every("FeatureRegistry.SafeGate:89", 2, "FeatureRegistry.SafeGate: returns " + FenriRo.Core.CoreLog.Shown(enabled) + " (line 89)");
            }

            return enabled;
        }

        /// <summary>Calls Start or Stop, treating a throw - and a call that did not finish - as not applied, and tracing both.</summary>
        private bool Run(IFeature f, bool start)
        {
            if (FenriRo.Core.CoreLog.Due("FeatureRegistry.Run", 2) != false)
            {
                FenriRo.Core.CoreLog.Every("FeatureRegistry.Run", 2, "FeatureRegistry.Run(f=" + FenriRo.Core.CoreLog.Shown(f) + ", start=" + FenriRo.Core.CoreLog.Shown(start) + ")");
            }

            bool finished;
            try
            {
                finished = start ? f.Start() : f.Stop();
                // False from Start or Stop means the call did not finish. Here only the trace
                // records it; the caller leaves the running set untouched.
                if (!finished) Trace("FeatureRegistry: '" + f.Id + "' " + (start ? "Start" : "Stop") + " did not finish");
            }
            catch (System.Exception error)
            {
                Trace("FeatureRegistry: '" + f.Id + "' " + (start ? "Start" : "Stop") + " threw " + error.GetType().Name + ": " + error.Message);
                // A throw counts the same as Start or Stop returning false, so the switch is not
                // recorded and is tried again later.
                finished = ThrownMeansFinished;
            }
            if (FenriRo.Core.CoreLog.Due("FeatureRegistry.Run:106", 2) != false)
            {
                FenriRo.Core.CoreLog.Every("FeatureRegistry.Run:106", 2, "FeatureRegistry.Run: returns " + FenriRo.Core.CoreLog.Shown(finished) + " (line 106)");
            }

            return finished;
        }

        private void Trace(string line)
        {
            if (_trace != null) _trace(line);
            else if (FenriRo.Core.CoreLog.On) FenriRo.Core.CoreLog.Verbose(line + " (no trace sink)");
        }
    }

    /// <summary>The gates as pure truth: one mod-level switch, one feature-level switch.
    /// A feature runs only while both are ON, decided in exactly one place.</summary>
    public static class FeatureRules
    {
        /// <summary>Whether gate is ON: the mod switch and the feature's own switch must both be ON.</summary>
        public static bool IsOn(bool enableMod, bool own)
        {
            var isOn = enableMod & own;
            if (FenriRo.Core.CoreLog.On)
            {
                FenriRo.Core.CoreLog.Verbose(
                    string.Format("FeatureRules.IsOn: enableMod={0}, own={1} -> {2}", enableMod, own,
                        isOn));
            }

            return isOn;
        }
    }

    /// <summary>How a player is identified: the game's player id and the player's name together.
    /// Plain data on purpose - no Unity types and no game references - so equality means the same player, and
    /// <b>Nobody</b> stands for "no player" without callers comparing strings.</summary>
    public readonly struct PlayerId : System.IEquatable<PlayerId>
    {
        /// <summary>Nobody: the id that stands for no player.</summary>
        public static readonly PlayerId Nobody = new PlayerId(0L, "");

        /// <summary>The game's player id. 0 means nobody.</summary>
        public long Id { get; }
        /// <summary>The player's name. Empty when unknown.</summary>
        public string Name { get; }
        /// <summary>A player and a name. Nulls are stored as empty, so equality holds across
        /// callers that could not know a name yet.</summary>
        public PlayerId(long id, string name)
        {
            if (FenriRo.Core.CoreLog.Due("PlayerId.PlayerId", 2) != false)
            {
                FenriRo.Core.CoreLog.Verbose(string.Format("PlayerId.PlayerId (one in 2 s, D-147)(id={0}, name={1})", id, name ?? "<none>"));
            }

            Id = id;
            // Null is stored as "", so PlayerId(5, null) equals PlayerId(5, "").
            Name = name ?? "";
        }

        /// <summary>Whether there is no player at all.</summary>
        public bool IsNobody => Id == 0L;

        /// <summary>The name and the id in one line, or "nobody".</summary>
        public override string ToString()
        {
            if (FenriRo.Core.CoreLog.Due("PlayerId.ToString", 2) != false)
            {
                FenriRo.Core.CoreLog.Verbose(string.Format("PlayerId.ToString (one in 2 s, D-147): id={0}, name={1}, nobody={2}", Id, Name, IsNobody));
            }

            // Any id of 0 prints as "nobody" whatever its name, because IsNobody looks only at the
            // id.
            return IsNobody ? "nobody" : string.Format("{0} ({1})", Name, Id);
        }

        /// <summary>Equal id and name mean the same player.</summary>
        public bool Equals(PlayerId other)
        {
            // Names are compared with case, so two values with one id and names that differ only
            // in case are different players.
            var equal = (Id, Name).Equals((other.Id, other.Name));
            if (FenriRo.Core.CoreLog.Due("PlayerId.Equals", 2) != false)
            {
                FenriRo.Core.CoreLog.Verbose(string.Format("PlayerId.Equals (one in 2 s, D-147): returns {0}", equal));
            }

            return equal;
        }

        public override bool Equals(object? obj)
        {
            var equal = obj is PlayerId other && Equals(other);
            if (FenriRo.Core.CoreLog.Due("PlayerId.Equals(object)", 2) != false)
            {
                FenriRo.Core.CoreLog.Verbose(string.Format("PlayerId.Equals(object) (one in 2 s, D-147): returns {0}", equal));
            }

            return equal;
        }

        public override int GetHashCode()
        {
            // The hash is built from the same id-and-name pair as Equals, so equal values hash
            // alike.
            var hash = (Id, Name).GetHashCode();
            if (FenriRo.Core.CoreLog.Due("PlayerId.GetHashCode", 2) != false)
            {
                FenriRo.Core.CoreLog.Verbose(string.Format("PlayerId.GetHashCode (one in 2 s, D-147): returns {0}", hash));
            }

            return hash;
        }

        public static bool operator ==(PlayerId left, PlayerId right)
        {
            var equal = left.Equals(right);
            if (FenriRo.Core.CoreLog.Due("PlayerId.operator==", 2) != false)
            {
                FenriRo.Core.CoreLog.Verbose(string.Format("PlayerId.operator== (one in 2 s, D-147): returns {0}", equal));
            }

            return equal;
        }

        public static bool operator !=(PlayerId left, PlayerId right)
        {
            var different = !left.Equals(right);
            if (FenriRo.Core.CoreLog.Due("PlayerId.operator!=", 2) != false)
            {
                FenriRo.Core.CoreLog.Verbose(string.Format("PlayerId.operator!= (one in 2 s, D-147): returns {0}", different));
            }

            return different;
        }
    }
}
namespace FenriRo.Core
{
    /// <summary>The core trace. The mod sets <see cref="Sink" /> to where lines go and <see cref="DebugOn" /> to its debug
    /// switch. Every probe checks <see cref="On" /> before it builds a message, so the trace costs one check while it is off.</summary>
    internal static class CoreLog
    {
        /// <summary>Per-key rate-limit memory for <see cref="Every" />.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, long> LastWritten =
            new System.Collections.Generic.Dictionary<string, long>();

        /// <summary>One clock for every interval, measured from the moment this class was loaded.</summary>
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>The last time <see cref="Due" /> let a key through, per key.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, long> DueLast =
            new System.Collections.Generic.Dictionary<string, long>();

        /// <summary>Where probes write their lines.</summary>
        internal static System.Action<string>? Sink { get; set; }

        /// <summary>The live debug switch.</summary>
        internal static System.Func<bool>? DebugOn { get; set; }

        /// <summary>Whether the trace is on right now: a sink is installed AND the debug switch reads true.</summary>
        internal static bool On => Sink != null && DebugOn != null && DebugOn();

        internal static bool IsOn()
        {
            return On;
        }

        /// <summary>Emits one message while the trace is on.</summary>
        internal static void Verbose(string message)
        {
            // Verbose checks On again itself, so an unguarded call is also silent while the trace
            // is off. The callers' check only saves building the text.
            if (!On) return;
            Sink!(message);
        }

        /// <summary>Same as <see cref="Verbose" />, emitted at most once per <paramref name="seconds" /> per <paramref name="key" />.
        /// Returns true when this call emitted.</summary>
        internal static bool Every(string key, double seconds, string message)
        {
            if (!On) return false;
            var now = Clock.ElapsedMilliseconds;
            lock (LastWritten)
            {
                // The first call for a key always passes. Intervals are in milliseconds on Clock:
                // with seconds at 2, a key stamped at 1000 ms is skipped at 2500 ms and emits
                // again from 3000 ms.
                if (LastWritten.TryGetValue(key, out var last) && now - last < seconds * 1000.0) return false;
                // The stamp moves only when a message goes out, so skipped calls do not push the
                // window back.
                LastWritten[key] = now;
            }

            // The sink runs outside the lock, so a slow sink does not hold up other keys' checks.
            Sink!(message);
            return true;
        }

        /// <summary>Reports whether <paramref name="key" />'s rate window has elapsed and starts a new one, WITHOUT emitting
        /// anything. Always false while the trace is off.</summary>
        internal static bool Due(string key, double seconds = 2.0)
        {
            // This is false while the trace is off, so blocks guarded by Due never build their
            // message.
            if (!On) return false;
            var now = Clock.ElapsedMilliseconds;
            lock (DueLast)
            {
                if (DueLast.TryGetValue(key, out var last) && now - last < seconds * 1000.0) return false;

                // Clearing past 4000 keys bounds the table. After a clear, every key counts as due
                // again on its next call.
                if (DueLast.Count > 4000) DueLast.Clear();
                DueLast[key] = now;
            }

            return true;
        }

        /// <summary>The form in which a probe shows a value.</summary>
        internal static string Shown(object? value)
        {
            return Ui.ShownText.Of(value);
        }
    }
}
