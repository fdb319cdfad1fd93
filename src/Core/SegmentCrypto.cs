/*
 * Decrypts AES-CBC segments with PKCS7 padding. When no IV is given, one is built from the
 * segment's sequence number, as HLS specifies.
 */
using System.Security.Cryptography;

namespace Radio.Core;

public static class SegmentCrypto
{
    public static byte[] Decrypt(byte[] data, byte[] key, byte[] iv,
        long sequence)
    {
        using Aes aes = Aes.Create();
        aes.Key = key;

        return aes.DecryptCbc(data, iv ?? SequenceIv(sequence),
            PaddingMode.PKCS7);
    }

    public static byte[] SequenceIv(long sequence)
    {
        var bytes = new byte[16];
        // Writes the sequence big-endian into the last eight bytes, so sequence 1 gives fifteen
        // zero bytes then 0x01.
        for (int i = 0; i < 8; i++)
            bytes[15 - i] = (byte)(sequence >> (8 * i));
        return bytes;
    }
}
