using System;

namespace Radio.Core;

/// <summary>
///   Reads the header of an ADTS frame, which is how an AAC stream carries its frames. The
///   header is seven bytes, or nine when it carries a CRC: a sync word of ones, a layer which
///   is "00", a protection bit, the profile, the sampling rate index, the channel
///   configuration and the frame length. Every fixed position is checked, because a frame is
///   found again by its length and a frame whose length does not line up with the next cannot
///   be found.
/// </summary>
public static class AdtsHeader {
    /// <summary>
    ///   The sample rates by their index in the header. An index past the end reads as not a header.
    /// </summary>
    public static readonly int[] Rates = { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };

    /// <summary>
    ///   Reads the frame's length in bytes, header included, how long the header is, and what
    ///   the decoder needs: the rate, the channels and a two-byte AudioSpecificConfig.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> h, out int length, out int headerLength, out int sampleRate, out int channels, out int config) {
        length = 0;
        headerLength = 0;
        sampleRate = 0;
        channels = 0;
        config = 0;
        // Mask 0xF6 checks the last four sync bits and the two layer bits. The version bit and the
        // protection bit may be anything.
        if (h.Length < 7 || h[0] != 0xFF || (h[1] & 0xF6) != 0xF0) {
            return false;
        }

        int profile = (h[2] >> 6) & 3;
        int rateIndex = (h[2] >> 2) & 15;
        // Three bits of channel configuration, split across the third and fourth bytes.
        int channelConfig = ((h[2] & 1) << 2) | (h[3] >> 6);
        // Index 13 and up are reserved, as is profile 3.
        if (rateIndex >= Rates.Length || profile == 3) {
            return false;
        }

        // The protection bit is set when there is no CRC.
        headerLength = (h[1] & 1) == 1 ? 7 : 9;
        // Thirteen bits across bytes 3 to 5. The count includes the header.
        length = ((h[3] & 3) << 11) | (h[4] << 3) | (h[5] >> 5);
        // A frame must carry data past its header, which also keeps the splitter moving forward.
        if (length <= headerLength) {
            return false;
        }

        sampleRate = Rates[rateIndex];
        // Configuration 0 leaves the layout to the stream. It is taken as stereo.
        channels = channelConfig == 0 ? 2 : channelConfig;
        // Object type (profile + 1), rate index, channels, then three zero bits. Profile 1, index
        // 4 and 2 channels give 0x1210.
        config = ((profile + 1) << 11) | (rateIndex << 7) | (channelConfig << 3);
        return true;
    }
}
