using System;

namespace Radio.Core;

/// <summary>
///   Cuts a byte stream into the compressed frames it carries, so that a source which never
///   says where a frame ends, such as an ICY stream, can be played frame by frame. A frame's
///   length is in its own header, so the splitter needs nothing else: no codec and no decoder.
///   Bytes that are no frame at all are skipped one at a time until two headers of the same
///   family are found one frame length apart; nothing is handed over until that pair is found.
///   Once the stream is locked, the bytes of a partial frame wait in the buffer until the rest
///   arrives, so the sink only ever gets whole frames. A header that does not check out drops
///   the lock and the hunt starts again.
/// </summary>
public sealed class FrameSplitter : IByteSink {
    /// <summary>
    /// Both families start with 0xFF. An ADTS header has layer bits 00, which MpegHeader refuses,
    /// so the two readers never accept the same bytes. The order only decides which family is tried
    /// first at a position.
    /// </summary>
    private static readonly Family[] Families = { Family.Mpeg, Family.Adts };

    /// <summary>
    ///   The most bytes that may collect without a frame being handed over, as when a station
    ///   goes on sending something that is not audio. Past it, all but the last few bytes are
    ///   thrown away, so a header cut off at the end can still become a frame once its tail arrives.
    /// </summary>
    private const int MaxBuffered = 256 * 1024;

    /// <summary>
    ///   The longest header there is, an AAC one with a CRC. Fewer bytes than this are left
    ///   waiting for more.
    /// </summary>
    private const int LongestHeader = 9;

    private readonly IFrameSink _sink;

    /// <summary>The bytes not handed over yet; grown when a frame needs more room.</summary>
    private byte[] _buffer = new byte[16 * 1024];
    /// <summary>
    /// The pending bytes are _buffer[_start.._end).
    /// </summary>
    private int _start;
    private int _end;
    /// <summary>
    /// None means hunting. Otherwise every header is read as this family only.
    /// </summary>
    private Family _locked = Family.None;
    /// <summary>
    /// One last format per family, so switching between families never throws away the other
    /// family's cached format.
    /// </summary>
    private FrameFormat _lastMpeg;
    private FrameFormat _lastAdts;

    public FrameSplitter(IFrameSink sink) {
        _sink = sink;
    }

    /// <summary>
    ///   Whether a header has been found, so that only frames follow.
    /// </summary>
    public bool IsLocked => _locked != Family.None;

    /// <summary>
    ///   How many bytes have been passed over as not being part of a frame.
    /// </summary>
    public long SkippedBytes { get; private set; }

    /// <summary>
    /// A frame split across two calls waits in the buffer and is handed over whole in the later
    /// call.
    /// </summary>
    public void Bytes(ReadOnlySpan<byte> data) {
        Append(data);
        Split();
    }

    /// <summary>
    ///   Starts over for a new stream, since the last frames of one say nothing about where the
    ///   next one's begin after a change of station.
    /// </summary>
    public void Reset() {
        // SkippedBytes, the buffer's size and the cached formats carry over. A cached format is
        // still only reused when it matches.
        _start = 0;
        _end = 0;
        _locked = Family.None;
    }

    private void Split() {
        while (true) {
            int available = _end - _start;
            // Even a 4-byte MPEG header waits for nine bytes. A frame shorter than nine bytes at
            // the very end stays in the buffer until more arrives.
            if (available < LongestHeader) {
                return;
            }

            ReadOnlySpan<byte> here = _buffer.AsSpan(_start, available);

            if (_locked == Family.None) {
                if (!TryLock(here)) {
                    return;
                }

                // _start now sits on the first header of the pair, so the next pass reads it as a
                // frame.
                continue;
            }

            if (!TryHeader(here, _locked, out Header header)) {
                // Not a header after all: drop the lock and hunt for two lined-up headers again.
                _locked = Family.None;
                // Only one byte is skipped, because the length in a failed header means nothing.
                Skip(1);
                continue;
            }

            // The frame is incomplete. Append makes room for it when the rest comes.
            if (available < header.Length) {
                return;
            }

            // MPEG frames are handed over with their header (header length 0). ADTS frames lose
            // theirs: a 400-byte frame with a 7-byte header gives 393 bytes.
            _sink.Frame(header.Format, here.Slice(header.HeaderLength, header.Length - header.HeaderLength));
            // The span points into _buffer, which later appends move and overwrite. A sink that
            // keeps the bytes has to copy them.
            _start += header.Length;
        }
    }

    /// <summary>
    ///   Looks for two headers one frame length apart, so that frame data which happens to look
    ///   like a header means nothing. MPEG audio is tried before ADTS.
    /// </summary>
    private bool TryLock(ReadOnlySpan<byte> here) {
        for (int i = 0; i + LongestHeader <= here.Length; ++i) {
            if (here[i] != 0xFF) {
                continue;
            }

            foreach (Family candidate in Families) {
                if (!TryHeader(here.Slice(i), candidate, out Header first)) {
                    continue;
                }

                int next = i + first.Length;
                // The second header needs all nine bytes to be read.
                if (next + LongestHeader > here.Length) {
                    // Keep the front; the rest may turn into the second header once it lands.
                    Skip(i);
                    return false;
                }

                // Channels and config may differ between the two. Only codec and rate must agree.
                if (TryHeader(here.Slice(next), candidate, out Header second)
                    && second.Format.SampleRate == first.Format.SampleRate
                    && second.Format.Codec == first.Format.Codec) {
                    Skip(i);
                    _locked = candidate;
                    return true;
                }
            }
        }

        // The last eight bytes stay, since they may start a header. With 100 bytes and no pair
        // found, 92 are skipped and 8 kept.
        Skip(Math.Max(0, here.Length - LongestHeader + 1));
        return false;
    }

    private void Skip(int count) {
        _start += count;
        SkippedBytes += count;
    }

    private void Append(ReadOnlySpan<byte> data) {
        // Compacting only happens when the new bytes would run past the end of the array.
        if (_end + data.Length > _buffer.Length) {
            int pending = _end - _start;
            if (pending + data.Length > MaxBuffered) {
                // Too much is waiting without becoming a frame. Throw it away but the tail,
                // since a header cut off there has to be able to turn into a frame once the
                // rest lands.
                int keep = Math.Min(pending, LongestHeader);
                SkippedBytes += pending - keep;
                _start = _end - keep;
                pending = keep;
            }

            if (pending + data.Length > _buffer.Length) {
                // The size doubles, or grows to the exact need when that is larger. The buffer
                // never shrinks, even after Reset.
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, pending + data.Length));
            }

            // Moves the pending bytes to the front, so all the free room is at the end.
            Buffer.BlockCopy(_buffer, _start, _buffer, 0, pending);
            _start = 0;
            _end = pending;
        }

        data.CopyTo(_buffer.AsSpan(_end));
        _end += data.Length;
    }

    /// <summary>
    /// Any family other than Mpeg is read as ADTS. None is never passed in.
    /// </summary>
    private bool TryHeader(ReadOnlySpan<byte> h, Family family, out Header header) {
        header = default;
        if (family == Family.Mpeg) {
            if (!MpegHeader.TryRead(h, out int length, out Codec codec, out int rate, out int channels, out int layer)) {
                return false;
            }

            // An MPEG format's config is one byte, the layer.
            header = new Header(length, 0, Reuse(ref _lastMpeg, codec, rate, channels, layer, 1));
            return true;
        }

        if (!AdtsHeader.TryRead(h, out int adtsLength, out int headerLength, out int adtsRate, out int adtsChannels, out int config)) {
            return false;
        }

        // An ADTS format's config is the two-byte AudioSpecificConfig.
        header = new Header(adtsLength, headerLength, Reuse(ref _lastAdts, Codec.Aac, adtsRate, adtsChannels, config, 2));
        return true;
    }

    /// <summary>
    ///   The frames of one stream nearly always share a format, so the last one is handed on
    ///   rather than built again.
    /// </summary>
    private static FrameFormat Reuse(ref FrameFormat last, Codec codec, int rate, int channels, int config, int configLength) {
        if (last != null && last.Codec == codec && last.SampleRate == rate && last.Channels == channels
            && last.Config.Length == configLength && ConfigValue(last.Config) == config) {
            return last;
        }

        // Stored high byte first: 0x1234 becomes { 0x12, 0x34 }. ConfigValue reverses this.
        byte[] bytes = configLength == 1 ? new[] { (byte)config } : new[] { (byte)(config >> 8), (byte)config };
        last = new FrameFormat(codec, rate, channels, bytes);
        return last;
    }

    private static int ConfigValue(byte[] config) => config.Length == 1 ? config[0] : (config[0] << 8) | config[1];

    private enum Family { None, Mpeg, Adts }

    /// <summary>
    ///   One frame as the stream gives it: how long it is, how much of it is the header, and
    ///   what the decoder needs to read it.
    /// </summary>
    private readonly struct Header {
        public Header(int length, int headerLength, FrameFormat format) {
            Length = length;
            HeaderLength = headerLength;
            Format = format;
        }

        public int Length { get; }

        public int HeaderLength { get; }

        public FrameFormat Format { get; }
    }
}
