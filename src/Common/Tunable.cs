using System;
using System.Collections.Generic;
using System.Linq;

namespace FenriRo.Common
{
    /// <summary>A balance value a mod reads where it USED TO read a const: the fixed value is the
    ///  DEFAULT, an external source may set the value, it can be clamped between two bounds
    ///  (a clamp is logged, naming the tunable, the requested value, the bounds
    ///  and the value used; reversed bounds are swapped), and a listener can be told when the
    ///  value changes. Read the VALUE every time, never a copy.</summary>
    public sealed class Tunable<T>
    {
        private readonly ModContext _ctx;
        private T _value;

        /// <param name="section">the config section headline</param>
        /// <param name="name">the config key</param>
        /// <param name="value">the compiled constant = the value when nothing external sets it</param>
        /// <param name="description">one sentence - the hover tip in the configuration manager</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Tunable(string section, string name, T value, string description = "")
            : this(ModContexts.For(System.Reflection.Assembly.GetCallingAssembly()), section, name, value, description)
        {
        }

        /// <summary>
        /// The public constructors supply the context and must stay out of line so
        /// GetCallingAssembly names the mod.
        /// </summary>
        private Tunable(ModContext ctx, string section, string name, T value, string description)
        {
            ModLog.Every("Tunable.Tunable:30", 2.0, "Tunable.Tunable");
            _ctx = ctx;
            Section = section;
            Name = name;
            // A null description becomes empty text.
            Description = description ?? "";
            Default = value;
            _value = value;
        }

        /// <summary>A tunable with bounds: a value below
        ///  <paramref name="min"/> or above <paramref name="max"/> - by whatever source - is set
        ///  to the bound and logged, naming the tunable, the requested value, the bounds and the
        ///  value used. The bounds are compared with the default comparer of T.</summary>
        /// <param name="section">the config section headline</param>
        /// <param name="name">the config key</param>
        /// <param name="value">the compiled constant = the value when nothing external sets it</param>
        /// <param name="min">the smallest accepted value - inclusive</param>
        /// <param name="max">the largest accepted value - inclusive</param>
        /// <param name="description">one sentence - the hover tip in the configuration manager</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Tunable(string section, string name, T value, T min, T max, string description = "")
            : this(ModContexts.For(System.Reflection.Assembly.GetCallingAssembly()), section, name, value, description)
        {
            if (FenriRo.Core.CoreLog.IsOn())
            {
                ModLog.Verbose("Tunable.Tunable(section=" + FenriRo.Core.CoreLog.Shown(section) + ", name=" + FenriRo.Core.CoreLog.Shown(name) + ", value=" + FenriRo.Core.CoreLog.Shown(value) + ", min=" + FenriRo.Core.CoreLog.Shown(min) + ", max=" + FenriRo.Core.CoreLog.Shown(max) + ", description=" + FenriRo.Core.CoreLog.Shown(description) + ")");
            }
            // Reversed bounds are swapped without a log line: min 10 and max 2 become 2..10.
            if (Comparer<T>.Default.Compare(min, max) > 0)
            {
                T swap = min;
                min = max;
                max = swap;
            }
            Min = min;
            Max = max;
            // The default itself is clamped without a log line. A default of 50 with bounds 0..20
            // becomes 20, and Default reports 20.
            Default = Clamp(value);
            _value = Default;
        }

        public string Name { get; }
        public string Section { get; }
        public string Description { get; }
        public T Default { get; }
        public bool External { get; private set; }
        /// <summary>
        /// Kept as object so that null can mean unbounded for any T. The constructor without bounds
        /// leaves both null.
        /// </summary>
        public object Min { get; }
        public object Max { get; }

        /// <summary>The current value - clamped (and logged) into [Min, Max] when a bound rejects the value.</summary>
        public T Value
        {
            get
            {
                return _value;
            }
            set
            {
                T clamped = Clamp(value);
                // Boxed Equals: the clamped value differs from the request exactly when a bound
                // was applied.
                if (!Equals(clamped, value))
                {
                    ModLog.Verbose(_ctx, "Tunable: " + Section + "." + Name + " = " + value + " is outside " + Min + ".." + Max + ", using " + clamped);
                }

                value = clamped;
                // Setting the value it already has does nothing, and no event fires.
                if (Equals(_value, value))
                {
                    return;
                }
                T was = _value;
                _value = value;
                ModLog.Verbose(_ctx, "Tunable: " + Section + "." + Name + " = " + value + " (was " + was + ", fixed value " + Default + ")");
                // Raised after the field is written, so a listener reading Value sees the new
                // value.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>v clamped into [Min, Max]; without bounds v itself.</summary>
        private T Clamp(T v) {
            if (FenriRo.Core.CoreLog.Due("Tunable.Clamp", 2.0)) {
                      ModLog.Every("Tunable.Clamp", 2.0, "Tunable.Clamp(v=" + FenriRo.Core.CoreLog.Shown(v) + ")");
            }
            // Both bounds are set by one constructor, so they are null together.
            if (Min == null || Max == null)
            {
                if (FenriRo.Core.CoreLog.Due("Tunable.Clamp:62", 2.0)) {
                    ModLog.Every("Tunable.Clamp:62", 2.0, "Tunable.Clamp: returns " + FenriRo.Core.CoreLog.Shown(v) + " (line 62)");
                }
                return v;  // the bounds constructor is not in use: no bounds
            }
            Comparer<T> cmp = Comparer<T>.Default;
            // Comparer<T>.Default throws when T has no ordering, so a bounded Tunable needs a
            // comparable T.
            if (cmp.Compare(v, (T)Min) < 0) {
                var bound = (T)Min;
                if (FenriRo.Core.CoreLog.Due("Tunable.Clamp:65", 2.0)) {
                    ModLog.Every("Tunable.Clamp:65", 2.0, "Tunable.Clamp: returns " + FenriRo.Core.CoreLog.Shown(bound) + " (line 65)");
                }
                return bound;
            }
            if (cmp.Compare(v, (T)Max) > 0) {
                var bound = (T)Max;
                if (FenriRo.Core.CoreLog.Due("Tunable.Clamp:66", 2.0)) {
                    ModLog.Every("Tunable.Clamp:66", 2.0, "Tunable.Clamp: returns " + FenriRo.Core.CoreLog.Shown(bound) + " (line 66)");
                }
                return bound;
            }
            if (FenriRo.Core.CoreLog.Due("Tunable.Clamp:68", 2.0)) {
                ModLog.Every("Tunable.Clamp:68", 2.0, "Tunable.Clamp: returns " + FenriRo.Core.CoreLog.Shown(v) + " (line 68)");
            }
            return v;
        }

        /// <summary>Declares that an EXTERNAL source sets this value - logged at Verbose. Returns this.</summary>
        public Tunable<T> SetFromConfigOf(string mod)
        {
            // This only marks the source; the value is not changed here.
            External = true;
            ModLog.Verbose(_ctx, "Tunable: " + Section + "." + Name + " is set from the config of " + mod);
            return this;
        }

        /// <summary>Resets to the constant; returns whether the value now equals the default.</summary>
        public bool Reset()
        {
            // Goes through the setter, so the value is clamped and listeners fire as for any other
            // change.
            Value = Default;
            ModLog.Every("Tunable.Reset:175", 2.0, "Tunable.Reset returns");
            return Equals(_value, Default);
        }

        /// <summary>Raised when the value changes.</summary>
        public event EventHandler SettingChanged;

        public override string ToString()
        {
            ModLog.Every("Tunable.ToString:182", 2.0, "Tunable.ToString returns");
            return string.Format("{0}.{1} = {2}", Section, Name, _value);
        }
    }
}
