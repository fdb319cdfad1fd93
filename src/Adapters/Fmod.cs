using System;
using System.Runtime.InteropServices;

namespace Radio.Adapters;

/// <summary>
/// The few calls into FMOD that <see cref="FmodOutput"/> makes: the core library's C API
/// (fmod.dll) for the stream sound and its channel, and the Studio library's (fmodstudio.dll) for
/// the channel group under the game's music bus. Both are loaded by the game already.
/// </summary>
/// <remarks>Every call returns the FMOD_RESULT, 0 for FMOD_OK.</remarks>
internal static unsafe class Fmod
{
    private const string Core = "fmod";
    private const string Studio = "fmodstudio";

    /// <summary>FMOD_SOUND_FORMAT_PCMFLOAT</summary>
    public const int PcmFloat = 5;

    /// <summary>FMOD_CREATESOUNDEXINFO, field for field.</summary>
    public struct SoundInfo
    {
        public int Size;
        public uint Length, FileOffset;
        public int Channels, Frequency, Format;
        public uint DecodeBufferSize;
        public int InitialSubsound, Subsounds;
        public nint InclusionList;
        public int InclusionListCount;
        public delegate* unmanaged<nint, nint, uint, int> PcmRead;
        public nint PcmSetPos, NonBlock, DlsName, EncryptionKey;
        public int MaxPolyphony;
        public nint UserData;
        public int SuggestedSoundType;
        public nint FileOpen, FileClose, FileRead, FileSeek, FileAsyncRead, FileAsyncCancel, FileUserData;
        public int FileBufferSize, ChannelOrder;
        public nint InitialSoundGroup;
        public uint InitialSeekPosition, InitialSeekPosType;
        public int IgnoreSetFileSystem;
        public uint AudioQueuePolicy, MinMidiGranularity;
        public int NonBlockThreadId;
        public nint FsbGuid;
    }

    /// <summary>What of FMOD is missing in this process, or null when every call below is there.</summary>
    public static string? Find()
    {
        foreach (var (library, names) in new[] {
            (Core, new[] { "FMOD_System_CreateSound", "FMOD_System_PlaySound", "FMOD_Channel_Stop", "FMOD_Channel_SetPriority", "FMOD_Channel_SetVolume", "FMOD_Channel_SetPaused" }),
            (Studio, new[] { "FMOD_Studio_Bus_GetChannelGroup", "FMOD_Studio_Bus_LockChannelGroup" }) })
        {
            if (!NativeLibrary.TryLoad(library, typeof(Fmod).Assembly, null, out nint handle))
            {
                return $"the {library} library isn't loaded";
            }

            foreach (string name in names)
            {
                if (!NativeLibrary.TryGetExport(handle, name, out _))
                {
                    return $"the {library} library has no {name}";
                }
            }
        }

        return null;
    }

    [DllImport(Core, EntryPoint = "FMOD_System_CreateSound")]
    public static extern int CreateSound(nint system, nint nameOrData, uint mode, SoundInfo* info, out nint sound);

    [DllImport(Core, EntryPoint = "FMOD_System_PlaySound")]
    public static extern int PlaySound(nint system, nint sound, nint group, bool paused, out nint channel);

    [DllImport(Core, EntryPoint = "FMOD_Channel_Stop")]
    public static extern int Stop(nint channel);

    [DllImport(Core, EntryPoint = "FMOD_Channel_SetPriority")]
    public static extern int SetPriority(nint channel, int priority);

    [DllImport(Core, EntryPoint = "FMOD_Channel_SetVolume")]
    public static extern int SetVolume(nint channel, float volume);

    [DllImport(Core, EntryPoint = "FMOD_Channel_SetPaused")]
    public static extern int SetPaused(nint channel, bool paused);

    /// <summary>The bus's core channel group; FMOD_ERR_STUDIO_NOT_LOADED while it has none.</summary>
    [DllImport(Studio, EntryPoint = "FMOD_Studio_Bus_GetChannelGroup")]
    public static extern int GetChannelGroup(nint bus, out nint group);

    /// <summary>Makes the bus keep its channel group even when nothing of the game plays on it.</summary>
    [DllImport(Studio, EntryPoint = "FMOD_Studio_Bus_LockChannelGroup")]
    public static extern int LockChannelGroup(nint bus);
}
