// Stand-in for FMOD's Unity integration: the runtime manager with the Studio and core systems, and
// the handle types the game passes around. It runs on the FMOD stand-in of stubs/native, whose
// output is a WAV file: the speaker.
using System.Runtime.InteropServices;

namespace FMOD
{
    public struct System
    {
        public IntPtr handle;
    }
}

namespace FMOD.Studio
{
    public struct System
    {
        public IntPtr handle;
    }

    public struct Bus
    {
        public IntPtr handle;
    }
}

namespace FMODUnity
{
    public static class RuntimeManager
    {
        private const uint Version = 0x00020222;
        private const int WavWriter = 3; // FMOD_OUTPUTTYPE_WAVWRITER

        public static bool IsInitialized { get; set; }
        public static FMOD.System CoreSystem { get; set; }
        public static FMOD.Studio.System StudioSystem { get; private set; }

        /// <summary>
        /// Starts FMOD as the game does: the Studio system and its core system, playing into
        /// <paramref name="speakerWavPath"/>, and the game's FmodManager with its music bus.
        /// </summary>
        public static void Start(string speakerWavPath)
        {
            Close();
            Check(FMOD_Studio_System_Create(out IntPtr studio, Version));
            Check(FMOD_Studio_System_GetCoreSystem(studio, out IntPtr core));
            Check(FMOD_System_SetOutput(core, WavWriter));
            Check(FMOD_Studio_System_Initialize(studio, 256, 0, 0, speakerWavPath));
            Check(FMOD_Studio_System_GetBus(studio, "bus:/BGM", out IntPtr bus));
            StudioSystem = new FMOD.Studio.System { handle = studio };
            CoreSystem = new FMOD.System { handle = core };
            IsInitialized = true;
            (GameCore.HotUpdate.FmodManager.Instance ??= new())._bgBus_k__BackingField.handle = bus;
        }

        /// <summary>Releases FMOD, which finishes the speaker's WAV file.</summary>
        public static void Close()
        {
            if (!IsInitialized) return;
            IsInitialized = false;
            FMOD_Studio_System_Release(StudioSystem.handle);
            StudioSystem = default;
            CoreSystem = default;
            if (GameCore.HotUpdate.FmodManager.Instance is { } manager) manager._bgBus_k__BackingField = default;
        }

        private static void Check(int result)
        {
            if (result != 0) throw new InvalidOperationException($"FMOD error {result}");
        }

        [DllImport("fmodstudio")] private static extern int FMOD_Studio_System_Create(out IntPtr system, uint headerVersion);
        [DllImport("fmodstudio")] private static extern int FMOD_Studio_System_GetCoreSystem(IntPtr system, out IntPtr core);
        [DllImport("fmodstudio")] private static extern int FMOD_Studio_System_Initialize(IntPtr system, int maxChannels, uint studioFlags, uint flags, [MarshalAs(UnmanagedType.LPUTF8Str)] string extraDriverData);
        [DllImport("fmodstudio")] private static extern int FMOD_Studio_System_GetBus(IntPtr system, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, out IntPtr bus);
        [DllImport("fmodstudio")] private static extern int FMOD_Studio_System_Release(IntPtr system);
        [DllImport("fmod")] private static extern int FMOD_System_SetOutput(IntPtr system, int output);
    }
}
