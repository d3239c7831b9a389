using System;
using System.Collections.Generic;
using System.Reflection;

namespace FenriRo.Common
{
    /// <summary>
    /// A typed, named setting: read or set <c>.Value</c>, get a change event,
    /// and reset it to the value it started with. Optional bounds keep the
    /// value in range.
    /// </summary>
    public sealed class Tunable<T>
    {
        /// <summary>
        /// The starting value, already clamped when bounds are given; Reset and Default both read
        /// it.
        /// </summary>
        private readonly T _fixed;
        private readonly ModContext _ctx;
        private T _value;

        /// <summary>The setting's name.</summary>
        public string Name { get; }
        /// <summary>The section the setting belongs to.</summary>
        public string Section { get; }
        /// <summary>The setting's description.</summary>
        public string Description { get; }

        /// <summary>The value it started with: the one <see cref="Reset"/> brings back.</summary>
        public T Default { get { return _fixed; } }

        /// <summary>True when the value is set from another mod's config (see <see cref="SetFromConfigOf"/>).</summary>
        public bool External { get; private set; }

        /// <summary>The lower bound the value is kept at; null when there is none.</summary>
        public object Min { get; }

        /// <summary>The upper bound the value is kept at; null when there is none.</summary>
        public object Max { get; }

        // Belongs to the mod this was called from. NoInlining keeps the
        // caller frame one call up, so the calling assembly is the mod's.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Tunable(string section, string name, T value, string description = "")
            : this(ModContexts.For(Assembly.GetCallingAssembly()), section, name, value, description) { }

        // The context is resolved by the public constructors.
        private Tunable(ModContext ctx, string section, string name, T value, string description)
        {
            _ctx = ctx;
            Section = section;
            Name = name;
            Description = description ?? "";
            _fixed = value;
            _value = value;
        }

        // Bounds are inclusive; bounds given the wrong way round are swapped,
        // and the starting value is pulled in range.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Tunable(string section, string name, T value, T min, T max, string description = "")
            : this(ModContexts.For(Assembly.GetCallingAssembly()), section, name, value, description)
        {
            // Swaps reversed bounds, so Tunable(s, n, 5, 10, 0) behaves as bounds 0..10.
            if (Comparer<T>.Default.Compare(min, max) > 0)
            {
                T t = min;
                min = max;
                max = t;
            }
            Min = min;
            Max = max;
            // The starting value is clamped as well: a start of 15 with bounds 0..10 stores 10 as
            // both Default and Value.
            _fixed = Clamp(value);
            _value = _fixed;
        }

        private T Clamp(T v)
        {
            // With no bounds (the constructor without min and max), every value passes through
            // unchanged.
            if (Min == null || Max == null)
            {
                return v;
            }
            Comparer<T> cmp = Comparer<T>.Default;
            // Both bounds are inclusive: with 0..10, a 10 is kept and an 11 becomes 10.
            if (cmp.Compare(v, (T)Min) < 0)
            {
                return (T)Min;
            }
            if (cmp.Compare(v, (T)Max) > 0)
            {
                return (T)Max;
            }
            return v;
        }

        /// <summary>
        /// Declare that this value is set from another mod's config. Marks the
        /// setting as external and logs it.
        /// </summary>
        public Tunable<T> SetFromConfigOf(string mod)
        {
            // Only marks and logs the setting; the value and how it is read stay the same.
            External = true;
            ModLog.Verbose(_ctx, "Tunable: " + Section + "." + Name + " is set from the config of " + mod);
            return this;
        }

        /// <summary>reads or sets it; a set is kept within the bounds, and a value that did not change changes nothing</summary>
        public T Value
        {
            get { return _value; }
            set
            {
                T clamped = Clamp(value);
                // Only logs the out-of-range input; the clamped value is still applied below.
                if (!object.Equals(clamped, value))
                {
                    ModLog.Verbose(_ctx, "Tunable: " + Section + "." + Name + " = " + value
                        + " is outside " + Min + ".." + Max + ", using " + clamped);
                }
                value = clamped;
                // Compares after clamping, so setting 12 when the value is already the upper bound
                // 10 raises no event.
                if (object.Equals(_value, value))
                {
                    return;
                }
                // The old value is kept only for the log line; handlers get EventArgs.Empty and
                // must read Value themselves.
                T old = _value;
                _value = value;
                ModLog.Verbose(_ctx, "Tunable: " + Section + "." + Name + " = " + value + " (was " + old
                    + ", fixed value " + _fixed + ")");
                if (SettingChanged != null)
                {
                    SettingChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>puts the value back to the one it started with; true when the value is that one again</summary>
        public bool Reset()
        {
            // Goes through the Value setter, so a reset that changes the value raises
            // SettingChanged like any other set.
            Value = _fixed;
            return object.Equals(_value, _fixed);
        }

        /// <summary>raised only when the value really changed</summary>
        public event EventHandler SettingChanged;

        /// <summary>e.g. "Performance.AutoEquip = True"</summary>
        public override string ToString()
        {
            return Section + "." + Name + " = " + _value;
        }
    }
}
