using System;

namespace Radio.Core;

/// <summary>
/// Pulls one audio track out of an MPEG-TS byte stream and sends its bytes to an
/// <see cref="IByteSink" />. It reads the PAT and the PMT, picks the audio stream the
/// PMT describes, and forwards that stream's payload, so whatever decoder is listening
/// gets nothing but the audio itself.
/// </summary>
/// <remarks>
/// An MPEG-TS stream is a chain of fixed-size 188-byte packets. Each packet names a
/// stream with a 13-bit PID; the Program Association Table (PID 0) tells you which
/// PMT carries the metadata, the Program Map Table names every elementary stream's
/// PID and what it contains (AAC, MP3, AC-3, video, ...), and from there you take
/// the packets for the audio PID.
///
/// When the PMT lists only audio the decoders here don't take (AAC in LATM, AC-3,
/// E-AC-3), <see cref="Audio"/> says so and <see cref="StreamType"/> names it, so the
/// caller can tell why there is nothing to play.
/// </remarks>
public sealed class TsDemux : IByteSink
{
    /// <summary>Every transport stream packet is this long, no matter what's in it.</summary>
    private const int PacketSize = 188;

    /// <summary>The first byte of every packet.</summary>
    private const byte Sync = 0x47;

    private readonly IByteSink _audioSink;

    /// <summary>
    /// How many bytes of the current packet have arrived. Packets come in pieces, so one
    /// can end halfway through a read and the rest arrive with the next.
    /// </summary>
    private int _have;

    /// <summary>The packet being put together across reads.</summary>
    private readonly byte[] _packet = new byte[PacketSize];

    /// <summary>The PID the PAT points at for this program's description.</summary>
    private int _pmtPid = -1;

    /// <summary>The PID whose packets are the song we hand to the decoder.</summary>
    private int _audioPid = -1;

    /// <param name="audioSink">
    /// Where the audio goes. The audio becomes complete elementary-stream bytes as soon
    /// as each packet is seen, which lets a decoder start on them straight away.
    /// </param>
    public TsDemux(IByteSink audioSink)
    {
        _audioSink = audioSink;
    }

    /// <summary>What the PMT said about the program's audio. Read it after each packet.</summary>
    public TsAudio Audio { get; private set; }

    /// <summary>
    /// The PMT's stream type for the audio: the playable one, or the one that can't be
    /// decoded; 0 if there is none.
    /// </summary>
    public int StreamType { get; private set; }

    /// <summary>
    /// Whether the data looks like a transport stream: sync bytes at the start of three
    /// packets in a row, not just one.
    /// </summary>
    public static bool LooksLikeTs(ReadOnlySpan<byte> data) =>
        data.Length >= PacketSize * 2 + 1 &&
        data[0] == Sync && data[PacketSize] == Sync && data[PacketSize * 2] == Sync;

    /// <summary>Forgets everything read so far, for a new stream.</summary>
    public void Reset()
    {
        _have = 0;
        _pmtPid = -1;
        _audioPid = -1;
        Audio = TsAudio.Unknown;
        StreamType = 0;
    }

    public void Bytes(ReadOnlySpan<byte> data)
    {
        while (data.Length > 0)
        {
            // A packet only starts being collected at a sync byte. Once one is underway, later
            // reads are appended without looking for sync, even if they begin mid-packet.
            if (_have == 0)
            {
                // Packets are cut blindly: nothing marks where one starts. The next
                // sync byte is the nearest place one can start.
                int sync = data.IndexOf(Sync);
                // A read with no sync byte anywhere is dropped whole. Nothing of it is kept for
                // the next call.
                if (sync < 0) return;
                data = data[sync..];
            }

            // Only what the current packet still lacks is taken. For example, with 100 bytes held
            // and 500 arriving, 88 complete the packet and the loop goes on with the other 412.
            int take = Math.Min(PacketSize - _have, data.Length);
            data[..take].CopyTo(_packet.AsSpan(_have));
            _have += take;
            data = data[take..];

            // A part packet stays in _packet with _have above zero, so the next call appends to it
            // rather than searching for sync.
            if (_have < PacketSize) return;
            // _have is cleared before Packet runs. _packet isn't written again until the next pass
            // of the loop.
            _have = 0;
            Packet(_packet);
        }
    }

    /// <summary>Reads one packet's name and, when the audio arrives, takes its bytes.</summary>
    private void Packet(ReadOnlySpan<byte> p)
    {
        bool startsUnit = (p[1] & 0x40) != 0;                 // a table (or a PES packet) begins in this one
        // The 13-bit PID is the low five bits of byte 1 and all of byte 2. For example, 0x41 0x00
        // gives PID 0x100, with the unit-start bit also set.
        int pid = ((p[1] & 0x1F) << 8) | p[2];
        bool hasPayload = (p[3] & 0x10) != 0;
        bool hasAdaptation = (p[3] & 0x20) != 0;              // then an adaptation field comes first

        int offset = 4;
        if (hasAdaptation) offset += 1 + p[4];                // and its own length byte says how long

        // The adaptation length byte can put offset as far as 260. Stopping here keeps the slice
        // below inside the 188 bytes.
        if (!hasPayload || offset >= PacketSize) return;       // pure padding or clock packet

        var payload = p[offset..];

        // Tables are read only from the packet that begins them. A section running on into later
        // packets fails the length check in Section and is skipped.
        if (pid == 0x0000 && startsUnit)
        {
            ReadPat(payload);
            return;
        }

        // Until a PAT is read, _pmtPid is -1, which no 13-bit PID can equal. The same holds for
        // _audioPid until a PMT is read.
        if (pid == _pmtPid && startsUnit)
        {
            ReadPmt(payload);
            return;
        }

        // What hasn't the PID the PMT picked has nothing to do with this song.
        if (pid == _audioPid)
        {
            AudioPayload(payload, startsUnit);
        }
    }

    /// <summary>
    /// Hands one audio packet's payload on and drops the <c>PES</c> packet
    /// header, because the decoder wants the coded frames and nothing else.
    /// </summary>
    private void AudioPayload(ReadOnlySpan<byte> payload, bool startsUnit)
    {
        // Packets that continue a PES packet carry only audio and are forwarded whole.
        if (startsUnit)
        {
            // The audio comes in PES packets, and each one begins with a header:
            // [0 0 1], the stream's own id, the length, two flag bytes, then one that
            // says how much optional header follows before the audio.
            if (payload.Length < 9 || payload[0] != 0 || payload[1] != 0 || payload[2] != 1) return;
            // Nine fixed header bytes come first, then as many optional ones as byte 8 says. For
            // example, with payload[8] = 5 the audio starts at byte 14.
            int headerLength = 9 + payload[8];
            // A header that fills or overruns this payload leaves no audio here, so nothing is
            // sent.
            if (headerLength >= payload.Length) return;
            payload = payload[headerLength..];
        }

        _audioSink.Bytes(payload);
    }

    /// <summary>
    /// The body of a table's section: what follows its length field, without the
    /// 4-byte checksum at its end.
    /// </summary>
    /// <remarks>
    /// The pointer field before the section says how far into the payload it starts,
    /// and the section's length counts the checksum.
    /// </remarks>
    private static bool Section(ReadOnlySpan<byte> payload, byte tableId, out ReadOnlySpan<byte> body)
    {
        body = default;
        if (payload.Length < 1) return false;

        // The pointer field says how many bytes to skip before the section. With a pointer of 0,
        // the table id is at byte 1.
        int section = 1 + payload[0];
        if (section + 3 > payload.Length || payload[section] != tableId) return false;

        int length = ((payload[section + 1] & 0x0F) << 8) | payload[section + 2];
        // For example, a section at 1 with length 13 gives end 13 and a 9-byte body, bytes 4 to
        // 12.
        int end = section + 3 + length - 4;
        // A length under 9 can't hold the five fixed bytes plus the checksum. An end past the
        // payload means the section doesn't fit in this packet.
        if (length < 9 || end > payload.Length) return false;

        body = payload[(section + 3)..end];
        return true;
    }

    /// <summary>
    /// Takes which PID the program's PMT is on from the first PAT entry that has one.
    /// An entry with program number 0 points at the network information table and isn't a program.
    /// </summary>
    private void ReadPat(ReadOnlySpan<byte> payload)
    {
        if (!Section(payload, 0x00, out var pat)) return;
        // after the two-byte stream id and one each of version, section number and last one
        for (int i = 5; i + 4 <= pat.Length; i += 4)
        {
            int program = (pat[i] << 8) | pat[i + 1];
            if (program == 0) continue;
            // Every PAT read sets this again, so a moved PMT is followed.
            _pmtPid = ((pat[i + 2] & 0x1F) << 8) | pat[i + 3];
            return;
        }
    }
    
    /// <summary>
    /// Takes which one of this program's elementary streams is audio, keeping the last
    /// audio codec seen that can't be decoded, so the caller can say why there is nothing to play.
    /// </summary>
    private void ReadPmt(ReadOnlySpan<byte> payload)
    {
        // The PMT body needs 9 fixed bytes: program number, version, both section numbers, the PCR
        // PID and the program info length.
        if (!Section(payload, 0x02, out var pmt) || pmt.Length < 9) return;
        int programInfo = ((pmt[7] & 0x0F) << 8) | pmt[8];

        int unsupported = 0;

        // The stream entries start after the program's own descriptors.
        int entry = 9 + programInfo;
        while (entry + 5 <= pmt.Length)
        {
            int streamType = pmt[entry];
            int elementaryPid = ((pmt[entry + 1] & 0x1F) << 8) | pmt[entry + 2];
            int info = ((pmt[entry + 3] & 0x0F) << 8) | pmt[entry + 4];
            // Each entry is 5 bytes plus its descriptors. Descriptors that run past the end stop
            // the loop.
            entry += 5 + info;

            // Returning here means unsupported streams listed before a playable one don't affect
            // the result.
            bool audio = streamType is 0x03 or 0x04 or 0x0F;   // MPEG-1/2 audio (MP2/MP3), AAC in ADTS
            if (audio)
            {
                // The first playable audio stream is the one taken.
                if (_audioPid != elementaryPid)
                {
                    _audioPid = elementaryPid;
                }
                Audio = TsAudio.Playable;
                StreamType = streamType;
                return;
            }

            // Audio the decoders here don't take: AAC in LATM, AC-3, E-AC-3.
            if (streamType is 0x11 or 0x81 or 0x87)
            {
                unsupported = streamType;
            }
        }

        // With no playable stream, every audio packet is ignored until a later PMT names one.
        _audioPid = -1;
        Audio = unsupported != 0 ? TsAudio.NoDecoder : TsAudio.NoAudio;
        StreamType = unsupported;
    }
}
