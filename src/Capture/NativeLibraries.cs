/*
 * Installs, once per process, a DllImport resolver for this assembly that sends the NDI and libomt
 * library names to their own loaders.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace MixSwitchBridge.Capture;

internal static class NativeLibraries
{
    private static int _registered;

    public static void EnsureRegistered()
    {
        if (Interlocked.Exchange(ref _registered, 1) == 1) return;
        NativeLibrary.SetDllImportResolver(typeof(NativeLibraries).Assembly, Resolve);
    }

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path)
    {
        if (name == NdiInterop.LibName) return NdiInterop.ResolveLibrary();
        if (name == "libomt") return OmtInterop.ResolveLibrary();
        // Zero lets the runtime fall back to its default search.
        return IntPtr.Zero;
    }
}
