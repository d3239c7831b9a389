/*
 * Runs a class's in-game self-tests, chosen by method-name prefix, and sums them up in one string.
 * Each eligible method is invoked and its returned text decides the outcome: a "PASS" or "SKIP"
 * prefix counts as such, and anything else, including a throw or null, counts as a failure. Every
 * result goes to the owning mod's log, and failure texts also go into the summary. The attribute
 * only stores a name.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using FenriRo.Core;
using UnityEngine;

namespace FenriRo.Common
{
    /// <summary>Marks one in-game test sequence by name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TestHookAttribute : Attribute
    {
        public TestHookAttribute(string name)
        {
            ModLog.Every("TestHookAttribute.TestHookAttribute:14", 2.0, "TestHookAttribute.TestHookAttribute");
            Name = name;
        }
        public string Name { get; }
    }

    /// <summary>The in-game test laboratory support: finds every static
    ///  parameterless string method named Startup_* or World_* in the given class, runs it -
    ///  the return string is the report, "PASS..."/"SKIP..." is a pass, anything else (a "FAIL"
    ///  report, a throw) a fail - logs each result to the mod's log and returns a summary.</summary>
    public static class TestLabSupport
    {
        /// <summary>Runs the class's Startup_* (skippable) and World_* in-game tests.</summary>
        public static string RunInGameTests(Type tests, bool includeStartup = true)
        {
            if (tests == null)
            {
                if (CoreLog.On)
                {
                    ModLog.Verbose("TestLabSupport.RunInGameTests: returns \"FAIL: no InGameTests class\" (line 29)");
                }
                return "FAIL: no InGameTests class";
            }
            ModContext ctx = ModContexts.For(tests);
            int passed = 0, skipped = 0, failed = 0;
            StringBuilder report = new StringBuilder();
            // Both public and non-public static methods are searched, so tests may be private.
            foreach (MethodInfo m in tests.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                bool startup = m.Name.StartsWith("Startup_", StringComparison.Ordinal);
                // World_ methods always run; Startup_ methods run only while includeStartup is
                // true.
                if (!((startup && includeStartup) || m.Name.StartsWith("World_", StringComparison.Ordinal)))
                {
                    continue;
                }
                // A method with parameters or a non-string return type is skipped silently and is
                // not counted.
                if (m.GetParameters().Length != 0 || m.ReturnType != typeof(string))
                {
                    continue;
                }
                string result;
                try
                {
                    result = (string)m.Invoke(null, null);
                }
                catch (Exception ex)
                {
                    // Invoke wraps a thrown exception in TargetInvocationException, so the inner
                    // exception is what carries the test's own type and message.
                    result = "FAIL: exception " + (ex.InnerException ?? ex).GetType().Name + ": " + (ex.InnerException ?? ex).Message;
                }
                result = result ?? "FAIL: null";
                if (result.StartsWith("PASS", StringComparison.Ordinal))
                {
                    passed += 1;
                }
                else if (result.StartsWith("SKIP", StringComparison.Ordinal))
                {
                    skipped += 1;
                }
                else
                {
                    failed += 1;
                    // An entry is appended only while the report is under 600 characters, and each
                    // entry is cut to 160. At 590 characters one more full entry still fits, so
                    // the report can pass 600 by a single entry.
                    if (report.Length < 600)
                    {
                        report.Append(report.Length > 0 ? "; " : "").Append(m.Name).Append(": ").Append(result.Length > 160 ? result.Substring(0, 160) : result);
                    }
                }
                ModLog.Info(ctx, "TestLab self-test " + m.Name + " -> " + (result.Length > 200 ? result.Substring(0, 200) : result));
            }
            // An empty run counts as a failure, not a vacuous pass.
            if (passed + skipped + failed == 0)
            {
                string noTests = "FAIL: " + tests.Name + " has no Startup_* / World_* methods";
                if (CoreLog.On)
                {
                    ModLog.Verbose("TestLabSupport.RunInGameTests: returns " + CoreLog.Shown(noTests) + " (line 47)");
                }
                return noTests;
            }
            // For example, 3 passed and 1 skipped gives "PASS: 3 passed, 1 skipped". With one of
            // five failing, the result is "FAIL: 1 of 5 failed - " followed by the report.
            string summary = failed == 0 ? "PASS: " + passed + " passed, " + skipped + " skipped" : "FAIL: " + failed + " of " + (passed + skipped + failed) + " failed - " + report;
            if (CoreLog.On)
            {
                ModLog.Verbose("TestLabSupport.RunInGameTests: returns " + CoreLog.Shown(summary) + " (line 48)");
            }
            return summary;
        }
    }
}
