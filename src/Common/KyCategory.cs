using System.Reflection;

namespace FenriRo.Common
{
    // The "KY-Items" group the item is placed into in the build menu, when a
    // mod asks for one. It is a plain string, not an enum.
    public static class KyCategory
    {
        // The group name.
        public const string Name = "KY-Items";

        // The group of the given piece. The core returns the name, the
        // owning mod attaches it to the item.
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string For(string piece)
        {
            // NoInlining keeps GetCallingAssembly on the mod that called For, not on this library,
            // so the log line is filed under that mod.
            ModLog.Verbose(ModContexts.For(Assembly.GetCallingAssembly()),
                $"{nameof(KyCategory)}: piece '{piece}' goes into the build menu category '{Name}'");
            return Name;
        }
    }
}
