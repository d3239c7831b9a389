// Stands in for the outside test lab (another mod, served nowhere): the console command
// "lab HOOK [ARGS...]" finds the static method carrying [TestHook(HOOK)] in the loaded plug-ins,
// runs it as one test of the lab's run, logging the result line, and prints what it returns. A run
// starts (the lab's reset line) at the first test, and again on "lab" alone. Not the real lab.
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace Host
{
    internal static class Lab
    {
        private static ManualLogSource _log;
        // A run has started: its tests share the state since the reset line.
        private static bool _running;

        internal static void Register()
        {
            _log ??= Logger.CreateLogSource("DrakesTestLab");
            _running = false;
            new Terminal.ConsoleCommand("lab", "lab HOOK [ARGS...]: runs the plug-ins' test hook HOOK as a test of the lab's run; lab alone starts a new run", args => args.Context.AddString(Run(args.Args.Skip(1).ToArray())));
        }

        /// <summary>Runs the hook with its arguments; returns the printed result.</summary>
        internal static string Run(string[] words)
        {
            string hook = words.FirstOrDefault() ?? "";
            MethodInfo method = Chainloader.PluginInfos.Values.Select(p => p.Instance.GetType().Assembly).Distinct()
                .SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .FirstOrDefault(m => m.GetCustomAttributes().Any(a => a.GetType().Name == "TestHookAttribute" && (string)a.GetType().GetProperty("Name").GetValue(a) == hook));
            if (method == null && words.Length > 0)
            {
                return "lab: no test hook '" + hook + "'";
            }
            if (method == null || !_running)
            {
                _log.LogInfo("Test state reset.");
                _running = true;
            }
            if (method == null)
            {
                return "lab: state reset, a new run starts";
            }
            string shown;
            bool failed;
            try
            {
                ParameterInfo[] ps = method.GetParameters();
                object[] values = ps.Select((p, i) => i + 1 < words.Length
                    ? Convert.ChangeType(words[i + 1], p.ParameterType, System.Globalization.CultureInfo.InvariantCulture)
                    : p.HasDefaultValue ? p.DefaultValue : throw new ArgumentException("missing argument " + p.Name)).ToArray();
                object result = method.Invoke(null, values);
                shown = result == null ? "(nothing)" : result.ToString();
                failed = result is false || shown.StartsWith("FAIL", StringComparison.Ordinal);
            }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException t ? t.InnerException : e;
                shown = inner.GetType().Name + ": " + inner.Message;
                failed = true;
            }
            _log.LogInfo("Test " + hook + ": " + (failed ? "Failed - " + shown : "Passed"));
            return shown;
        }
    }
}
