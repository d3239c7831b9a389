using System;
using System.Reflection;
using System.Text;

namespace FenriRo.Common
{
    /// <summary>
    /// Marks a method a mod offers the Test Lab under a short name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TestHookAttribute : System.Attribute
    {
        /// <summary>
        /// The attribute only carries the name; nothing here looks the attribute up.
        /// </summary>
        public TestHookAttribute(string name) { Name = name; }
        /// <summary>The hook's short name.</summary>
        public string Name { get; }
    }

    /// <summary>
    /// The mod-side leg of the Test Lab: running a mod's own self-test methods.
    /// </summary>
    public static class TestLabSupport
    {
        /// <summary>Runs a mod's self-test methods and summarises them.</summary>
        /// <param name="tests">The mod's InGameTests type.</param>
        /// <param name="includeStartup">Whether Startup_ methods run too; World_ methods always run.</param>
        /// <returns>PASS with the counts, or FAIL with the failed methods.</returns>
        public static string RunInGameTests(System.Type tests, bool includeStartup = true)
        {
            if (tests == null) return "FAIL: no InGameTests class";
            // The context comes from the tests type's own assembly, so the results go to that
            // mod's log.
            ModContext ctx = ModContexts.For(tests);
            int pass = 0, skip = 0, fail = 0;
            var notes = new StringBuilder();
            foreach (MethodInfo m in tests.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                bool isPreflight = m.Name.StartsWith("Startup_", StringComparison.Ordinal);
                bool isWorld = m.Name.StartsWith("World_", StringComparison.Ordinal);
                // Startup_ methods are skipped when includeStartup is false. World_ methods always
                // run.
                if (!((isPreflight && includeStartup) || isWorld)) continue;
                // Methods with parameters or a non-string return type are skipped silently and are
                // not counted.
                if (m.GetParameters().Length != 0 || m.ReturnType != typeof(string)) continue;
                string result;
                try { result = (string)m.Invoke(null, null); }
                catch (Exception ex) { result = "FAIL: exception " + (ex.InnerException ?? ex).GetType().Name + ": " + (ex.InnerException ?? ex).Message; }
                result = result ?? "FAIL: null";
                // Only a result starting with exactly "PASS" or "SKIP" is counted that way;
                // anything else, null included, counts as a failure.
                if (result.StartsWith("PASS", StringComparison.Ordinal)) pass++;
                else if (result.StartsWith("SKIP", StringComparison.Ordinal)) skip++;
                else { fail++; if (notes.Length < 600) notes.Append(notes.Length > 0 ? "; " : "").Append(m.Name).Append(": ").Append(result.Length > 160 ? result.Substring(0, 160) : result); }
                ModLog.Info(ctx, "TestLab self-test " + m.Name + " -> " + (result.Length > 200 ? result.Substring(0, 200) : result));
            }
            // A class with no matching methods is reported as a failure, not as an empty pass.
            if (pass + skip + fail == 0) return "FAIL: " + tests.Name + " has no Startup_* / World_* methods";
            return fail > 0 ? ("FAIL: " + fail + " of " + (pass + skip + fail) + " failed - " + notes)
                : "PASS: " + pass + " passed, " + skip + " skipped";
        }
    }
}
