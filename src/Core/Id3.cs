using System;

namespace Radio.Core;

/// <summary>
///   Works out how long an ID3v2 tag at the start of some bytes is, so that the tag's body is
///   never read as audio.
/// </summary>
public static class Id3 {
    /// <summary>
    ///   The tag's whole length, header and footer included. 0 when the bytes do not start with
    ///   a tag, -1 when too few have arrived to tell.
    /// </summary>
    public static int TagLength(ReadOnlySpan<byte> data) {
        if (data.Length < 3) {
            // With fewer than three bytes, only a start of 'I' can still become a tag. No bytes at
            // all also waits.
            return data.Length == 0 || data[0] == 0x49 ? -1 : 0; // 'I', so it might read 'ID3'
        }

        if (data[0] != 0x49 || data[1] != 0x44 || data[2] != 0x33) {
            return 0;
        }

        if (data.Length < 10) {
            return -1;
        }

        // Four bytes of seven bits each, from the seventh byte of the header.
        int bodyLength = ((data[6] & 0x7F) << 21) | ((data[7] & 0x7F) << 14) | ((data[8] & 0x7F) << 7) | (data[9] & 0x7F);
        // Bit 4 of the flags byte marks a 10-byte footer.
        bool hasFooter = (data[5] & 0x10) != 0;

        return 10 + bodyLength + (hasFooter ? 10 : 0);
    }
}
