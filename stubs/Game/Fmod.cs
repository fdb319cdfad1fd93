// Stand-in for FMOD's Unity integration: the runtime manager with the core system, and the
// handle types the game passes around.
namespace FMOD
{
    public struct System
    {
        public IntPtr handle;
    }
}

namespace FMOD.Studio
{
    public struct Bus
    {
        public IntPtr handle;
    }
}

namespace FMODUnity
{
    public static class RuntimeManager
    {
        public static bool IsInitialized { get; set; }
        public static FMOD.System CoreSystem { get; set; }
    }
}
