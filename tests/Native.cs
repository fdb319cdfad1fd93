using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace Radio.Tests;

/// <summary>
/// Points the plug-in's native calls (FMOD, Media Foundation) at the stand-ins that
/// stubs/native builds, as the game stand-in does for the plug-in.
/// </summary>
internal static class Native
{
    public static readonly string Folder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/native/build"));

    [ModuleInitializer]
    internal static void Resolve() =>
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += (Assembly _, string name) =>
            File.Exists(Path.Combine(Folder, "lib" + name + ".so")) ? NativeLibrary.Load(Path.Combine(Folder, "lib" + name + ".so")) : IntPtr.Zero;
}
