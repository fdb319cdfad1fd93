/*
 * Reads a Media Foundation audio output type to learn its channel count, sample rate and whether
 * it is 32-bit float or 16-bit PCM, then turns locked decoded buffers into float samples for an
 * IPcmSink. ReadType must succeed before Send, since Convert divides by the stored channel count.
 * A failed ReadType throws before any field changes, so the previous format stays in effect.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Radio.Core;
using static Radio.Adapters.Mf;

namespace Radio.Adapters;

/// <summary>
/// Detects the sample encoding of PCM output type and converts a decoded buffer to
/// float samples as needed. <see cref="MfFileDecoder"/> and <see cref="MfFrameDecoder"/>
/// share it, they both read whatever the reading function offered them.
/// </summary>
internal sealed class PcmReader
{
    private int _channels, _rate;
    private bool _isFloat;
    /// <summary>
    /// Scratch space for converted 16-bit samples; it grows to the largest count seen and never
    /// shrinks.
    /// </summary>
    private float[] _floats = new float[4096];

    public static bool IsFloat(nint type) => Is(type, Float, bits: 32);

    public static bool Is16Bit(nint type) => Is(type, Pcm, bits: 16);

    public void ReadType(nint type)
    {
        Check(GetUInt32(type, Channels, out uint channels), "Reading the channel count");
        Check(GetUInt32(type, SampleRate, out uint rate), "Reading the sample rate");
        if (channels == 0 || rate == 0)
        {
            throw new IOException($"The decoder gave {channels} channels at {rate} Hz");
        }

        _isFloat = IsFloat(type);
        if (!_isFloat && !Is16Bit(type))
        {
            throw new IOException("The decoder gave a sample format the radio can't read");
        }

        _channels = (int)channels;
        _rate = (int)rate;
    }

    public unsafe void Send(nint buffer, IPcmSink output)
    {
        Check(Lock(buffer, out byte* data, out int length), "Reading decoded sound");
        try
        {
            Convert(data, length, output);
        }
        finally
        {
            Unlock(buffer);
        }
    }

    private unsafe void Convert(byte* data, int length, IPcmSink output)
    {
        int sampleBytes = _isFloat ? 4 : 2;
        // Rounds down to whole frames: 16-bit stereo with 4098 bytes gives 2049 samples, then 1024
        // frames, so 2048 samples.
        int count = length / sampleBytes / _channels * _channels;
        if (count == 0)
        {
            return;
        }

        if (_isFloat)
        {
            // This span points into the locked buffer, which is unlocked once Send returns.
            output.Pcm(new ReadOnlySpan<float>(data, count), _channels, _rate);
            return;
        }

        if (_floats.Length < count)
        {
            _floats = new float[count];
        }

        var shorts = (short*)data;
        for (int i = 0; i < count; i++)
        {
            // Dividing by 32768 maps -32768 to -1 and 32767 to just under 1.
            _floats[i] = shorts[i] / 32768f;
        }

        output.Pcm(_floats.AsSpan(0, count), _channels, _rate);
    }

    /// <summary>
    /// Both subtype and bit depth must match; a failed attribute read counts as no match.
    /// </summary>
    private static bool Is(nint type, Guid subtype, uint bits) =>
        GetGuid(type, Subtype, out var actual) >= 0 && actual == subtype &&
        GetUInt32(type, BitsPerSample, out var actualBits) >= 0 && actualBits == bits;
}
