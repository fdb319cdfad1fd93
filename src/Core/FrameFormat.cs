using System;

namespace Radio.Core;

/// <summary>
///   What one compressed frame is: its codec and the configuration its decoder is set up with.
///   Two frames with the same format were made by the same encoder, which is what decides whether
///   they can go to the same decoder instance.
/// </summary>
public sealed class FrameFormat {
    /// <summary>
    /// The config array is held as given, not copied. The splitter shares one instance across many
    /// frames, so nobody may change its bytes afterwards.
    /// </summary>
    public FrameFormat(Codec codec, int sampleRate, int channels, byte[] config) {
        Codec = codec;
        SampleRate = sampleRate;
        Channels = channels;
        Config = config;
    }

    public Codec Codec { get; }

    public int SampleRate { get; }

    public int Channels { get; }

    /// <summary>
    ///   The decoder's configuration: an AudioSpecificConfig for AAC, the layer for MPEG audio.
    /// </summary>
    public byte[] Config { get; }

    /// <summary>
    ///   Whether another format has the same codec, rate, channels and configuration.
    /// </summary>
    public bool IsSameAs(FrameFormat other) {
        // Config is compared by content, so two formats built apart with the same bytes count as
        // the same.
        return other != null && other.Codec == Codec && other.SampleRate == SampleRate && other.Channels == Channels
               && Config.AsSpan().SequenceEqual(other.Config);
    }

    public override string ToString() => $"{Codec} {SampleRate} Hz, {Channels} ch";
}
