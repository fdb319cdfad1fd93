using System;

namespace Radio.Core;

// Thrown when an audio format can't be handled.
public sealed class UnsupportedAudio : Exception
{
    public UnsupportedAudio(string format) : base($"{format} isn't supported")
    {
        Format = format;
    }

    /// <summary>
    /// Kept apart from Message so handlers can read the format directly.
    /// </summary>
    public string Format { get; }
}
