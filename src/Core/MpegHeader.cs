using System;

namespace Radio.Core;

/// <summary>
///   Reads the header of an MPEG audio frame. The header is four bytes: a sync word of ones,
///   the MPEG version, the layer, a protection bit, the bit rate, the sample rate, a padding
///   bit and the channel mode. Reserved and free values are refused, because a frame whose
///   length is wrong cannot be found again, so a header that is not there must not be taken
///   as one.
/// </summary>
public static class MpegHeader {
    /// <summary>
    ///   In kilobits per second, by version and layer.
    /// </summary>
    private static readonly int[] V1L1 = { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 };

    private static readonly int[] V1L2 = { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 };
    private static readonly int[] V1L3 = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
    private static readonly int[] V2L1 = { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 };
    /// <summary>
    /// Index 0 (free) and index 15 are refused before any lookup, so a table is never read past its
    /// 15 entries.
    /// </summary>
    private static readonly int[] V2L23 = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };

    private static readonly int[] Rates1 = { 44100, 48000, 32000 }; // version 2.0 is half of this, 2.5 a quarter

    /// <summary>
    ///   Reads the frame's length in bytes, header included, and its format.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> h, out int length, out Codec codec, out int sampleRate, out int channels, out int layer) {
        length = 0;
        codec = Codec.Mp3;
        sampleRate = 0;
        channels = 0;
        layer = 0;
        // The sync is eleven ones: the first byte and the top three bits of the second.
        if (h.Length < 4 || h[0] != 0xFF || (h[1] & 0xE0) != 0xE0) {
            return false;
        }

        // Version bits: 3 is MPEG-1, 2 is MPEG-2, 0 is MPEG-2.5, 1 is reserved.
        int version = (h[1] >> 3) & 3;
        int layerBits = (h[1] >> 1) & 3;
        int bitRateIndex = h[2] >> 4;
        int rateIndex = (h[2] >> 2) & 3;
        if (version == 1 || layerBits == 0 || bitRateIndex == 0 || bitRateIndex == 15 || rateIndex == 3) {
            return false;
        }

        // Layer bits run backwards: 3 is layer 1 and 1 is layer 3.
        layer = 4 - layerBits;
        bool isVersion1 = version == 3;
        int[] bitRates = isVersion1
            ? layer == 1 ? V1L1 : layer == 2 ? V1L2 : V1L3
            : layer == 1 ? V2L1 : V2L23;
        int bitRate = bitRates[bitRateIndex] * 1000;
        int shift = version == 3 ? 0 : version == 2 ? 1 : 2;
        sampleRate = Rates1[rateIndex] >> shift;
        int padding = (h[2] >> 1) & 1;
        // MPEG-1 layer 3 at 128 kbps and 44100 Hz, with no padding, gives 144 * 128000 / 44100 =
        // 417 bytes. Layer 1 pads in 4-byte slots.
        length = layer switch {
            1 => (12 * bitRate / sampleRate + padding) * 4,
            2 => 144 * bitRate / sampleRate + padding,
            _ => (isVersion1 ? 144 : 72) * bitRate / sampleRate + padding,
        };
        // Channel mode 3 is mono. Stereo, joint and dual channel all count as two.
        channels = h[3] >> 6 == 3 ? 1 : 2;
        codec = layer == 3 ? Codec.Mp3 : Codec.MpegLayer12;
        // A frame must hold at least its own header, or the splitter would not move forward past
        // it.
        return length >= 4;
    }
}
