using System;
using Radio.Core;

namespace Radio.Adapters;

internal sealed partial class FmodOutput
{
    /// <summary>Sets the volume of the playing channel, and of every channel started later.</summary>
    public void SetVolume(float volume)
    {
        _volume = volume;
        if (_channel != IntPtr.Zero)
        {
            Fmod.SetVolume(_channel, volume);
        }
    }

    /// <summary>Finds the channel group of the game's music bus, failing after MaxWaitFrames tries.</summary>
    private bool TryGetGroup()
    {
        nint bus = MusicBus();
        if (bus != IntPtr.Zero && bus != _bus)
        {
            _bus = bus;
            // A bus has its channel group only while something plays on it, so it is locked. The
            // group may come a few updates later.
            Fmod.LockChannelGroup(bus);
        }

        if (bus != IntPtr.Zero && Fmod.GetChannelGroup(bus, out _group) == 0)
        {
            return true;
        }

        if (++_waitedFrames > MaxWaitFrames)
        {
            Fail("the game's music bus has no channel group");
        }
        return false;
    }

    /// <summary>Makes the looping stream sound that ReadPcm fills.</summary>
    private unsafe bool TryMakeSound(nint system)
    {
        var info = new Fmod.SoundInfo
        {
            Size = sizeof(Fmod.SoundInfo),
            // In bytes: 10 s of 48 kHz stereo floats are 3840000.
            Length = LoopSeconds * SampleRing.Rate * SampleRing.Channels * sizeof(float),
            Channels = SampleRing.Channels,
            Frequency = SampleRing.Rate,
            Format = Fmod.PcmFloat,
            DecodeBufferSize = FramesPerRead,
            PcmRead = &ReadPcm,
        };
        int result = Fmod.CreateSound(system, IntPtr.Zero, Mode, &info, out _sound);
        if (result != 0)
        {
            Fail($"FMOD wouldn't make the stream (error {result})");
            return false;
        }
        return true;
    }
}
