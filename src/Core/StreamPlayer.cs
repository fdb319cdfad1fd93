/*
 * Plays one radio link on its own background thread. Open fetches the link, sniffs what came back,
 * and then follows a link list, plays HLS, hands the link to a system decoder, or plays the body
 * directly. Bytes go from the HTTP body through an optional transport-stream demuxer and a frame
 * splitter into FrameSink, which decodes each frame into the resampler, whose output is written to
 * Ring. Titles, notes and playing state go into an event queue that callers poll with
 * TryTakeEvent. Stop cancels one shared token, and HTTP requests, replies, HLS waits and ring
 * writes all watch that token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Radio.Core {

    public sealed partial class StreamPlayer : IPlayback {
        public const double BufferSeconds = 8.0;
        public const double PrebufferSeconds = 1.5;

        /// <summary>
        /// Link lists may point at other link lists; Open gives up after this many levels.
        /// </summary>
        private const int MaxListDepth = 3;
        private const int PeekBytes = 4096;
        private const int MaxListBytes = 256 * 1024;
        private const int MaxSegmentBytes = 32 * 1024 * 1024;
        /// <summary>
        /// If the splitter throws away more than 512 KiB without locking onto a frame before
        /// anything has played, the body is judged not to be audio.
        /// </summary>
        private const int MaxSkippedBeforeGivingUp = 512 * 1024;
        private const double MinRefreshSeconds = 0.25;
        /// <summary>
        /// With refreshes spaced at least 0.25 s apart, a seventh empty HLS refresh in a row ends
        /// playback with an IOException.
        /// </summary>
        private const int MaxQuietRefreshes = 6;

        private readonly Uri _link;
        private readonly StreamTools _tools;
        private readonly Resampler _resampler;
        private IFrameDecoder _decoder;
        private bool _hasPlayedThisConnection;

        /// <summary>
        /// One token for the whole player. Stop cancels it, and every blocking step below checks it
        /// or is registered on it.
        /// </summary>
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly EventQueue _events = new EventQueue();
        /// <summary>
        /// HLS keys cached by key URI, so segments that share a key fetch it only once per player.
        /// </summary>
        private readonly Dictionary<Uri, byte[]> _keys = new Dictionary<Uri, byte[]>();
        private readonly Backoff _backoff = new Backoff();

        public StreamPlayer(Uri link, StreamTools tools) {
            _link = link;
            _tools = tools;
            // The resampler sends its output through WriteToRing, so decoded audio ends up in Ring
            // and a cancelled write stops the decoding.
            Ring = new SampleRing(BufferSeconds, PrebufferSeconds);
            _resampler = new Resampler(WriteToRing);
        }

        public SampleRing Ring { get; }

        private CancellationToken Cancel => _stop.Token;

        /// <summary>
        /// Run does all network and decode work on this thread; as a background thread it does not
        /// keep the process alive.
        /// </summary>
        public void Start() => new Thread(Run) { IsBackground = true, Name = "Radio stream" }.Start();

        public bool TryTakeEvent(out PlayerEvent playerEvent) => _events.TryTake(out playerEvent);

        public void Stop() {
            // Cancelling again is harmless, and an already disposed source is ignored, so Stop can
            // be called late.
            try { _stop.Cancel(); } catch (ObjectDisposedException) { }
        }

        private void Run() {
            // FrameSink creates the decoder only on the first frame, so it may still be null here.
            try { RunUntilDone(); } finally { _decoder?.Dispose(); }
        }

        private bool Open(Uri link, int depth) {
            // This is the only request that asks for titles, which is where an icy-metaint header
            // can come back.
            using var reply = Get(link, true);
            // Ties the reply to Stop: cancelling disposes it, even while this thread is inside a
            // read on its body.
            using var registration = Cancel.Register(() => reply.Dispose());

            var body = reply.Body;
            // NumberStyles.None accepts digits only. A positive interval wraps the body in
            // IcyStream, which reports titles as events, before Peek runs, so the head is already
            // read through it.
            if (int.TryParse(reply.Header("icy-metaint"), NumberStyles.None,
                             CultureInfo.InvariantCulture, out var intervalBytes) && intervalBytes > 0)
                body = new IcyStream(body, intervalBytes, title => _events.Add(new PlayerEvent.Title(title)));

            var head = Peek(body);
            var kind = Sniff.Kind(reply.ContentType, reply.Url, head);
            _events.Add(new PlayerEvent.Note(
                $"{reply.Url} answered {reply.Status}, {reply.ContentType}, read as {kind}"));

            switch (kind) {
                case BodyKind.LinkList: {
                    // depth counts lists already followed. When the first call passes 0, lists at
                    // depths 0, 1 and 2 are followed and a fourth throws.
                    if (depth >= MaxListDepth)
                        throw new NotAStream("too many lists inside lists");
                    // ReadText starts from the peeked head, because those bytes have already been
                    // taken from body.
                    var next = LinkList.FirstLink(ReadText(head, body), reply.Url)
                                  ?? throw new NotAStream("the list has no links");
                    return Open(next, depth + 1);
                }
                case BodyKind.Hls:
                    return PlayHls(ReadText(head, body), reply.Url);
                case BodyKind.WebPage:
                    throw new NotAStream("the link is a web page");
                case BodyKind.OtherAudio:
                    // The sniffed name goes along so that a refusal from the system decoder can
                    // name the format.
                    return PlayWithSystem(reply.Url, Sniff.AudioName(reply.FullContentType, head));
                default:
                    // Every remaining kind is played directly. When the body ends, true is
                    // returned only if the reply had a Content-Length.
                    PlayDirect(head, body, kind == BodyKind.Ts);
                    return reply.Header("Content-Length") != null;
            }
        }

        private void PlayDirect(byte[] head, Stream body, bool isTs) {
            // Transport streams enter at the demuxer and other bodies enter straight at the
            // splitter; both paths end in FrameSink.
            var splitter = new FrameSplitter(new FrameSink(this));
            var demux = isTs ? new TsDemux(splitter) : null;
            IByteSink first = demux != null ? demux : splitter;

            // A leading ID3 tag is skipped. If the tag is longer than the head, the rest is
            // skipped from body: a 4096-byte head and a 10000-byte tag mean 5904 more bytes are
            // read and dropped.
            var offset = Math.Max(0, Id3.TagLength(head));
            var buffer = new byte[16 * 1024];
            if (offset < head.Length)
                first.Bytes(head.AsSpan(offset));
            else
                SkipBytes(body, offset - head.Length, buffer);

            // Checked before the loop as well, so a head that already fails ends playback before
            // more is read.
            CheckIsAudio(splitter, demux);
            while (true) {
                var count = body.Read(buffer, 0, buffer.Length);
                if (count <= 0)
                    return;
                first.Bytes(buffer.AsSpan(0, count));
                CheckIsAudio(splitter, demux);
            }
        }

        private bool PlayHls(string text, Uri url) {
            // A master list only names variants. One is picked, its media list is fetched, and url
            // moves to where that list was served from.
            if (Hls.IsMaster(text)) {
                var variant = Hls.PickVariant(text, url)
                                 ?? throw new NotAStream("the HLS list has no streams");
                (text, url) = GetText(variant);
            }

            var splitter = new FrameSplitter(new FrameSink(this));
            TsDemux demux = null;
            var tracker = new HlsTracker();
            var reached = 0;
            var quiet = 0;

            while (true) {
                // The list is parsed again on every pass, and tracker decides which of its
                // segments to play now.
                var playlist = Hls.ParseMedia(text, url);
                if (playlist.Problem != null)
                    throw new UnsupportedAudio(playlist.Problem);

                var segments = tracker.Next(playlist);
                foreach (var segment in segments) {
                    var bytes = GetSegment(segment);
                    // null means GetSegment skipped the segment after a 4xx answer.
                    if (bytes == null)
                        continue;
                    // The splitter and demuxer are reset at a part boundary so bytes left over
                    // from before it are not carried over.
                    if (segment.StartsNewPart) {
                        splitter.Reset();
                        demux?.Reset();
                    }
                    // Each segment is tested on its own, so raw and transport-stream segments can
                    // both be handled; the demuxer is created once and then kept.
                    if (TsDemux.LooksLikeTs(bytes)) {
                        if (demux == null) demux = new TsDemux(splitter);
                        demux.Bytes(bytes);
                    } else {
                        var offset = Math.Max(0, Id3.TagLength(bytes));
                        if (offset < bytes.Length) splitter.Bytes(bytes.AsSpan(offset));
                    }
                    reached++;
                    CheckIsAudio(splitter, demux);
                    // reached counts segments across refreshes; once two have been fed without any
                    // frame being played, the stream is given up.
                    if (reached >= 2 && !_hasPlayedThisConnection)
                        throw new NotAStream("the HLS segments have no sound this mod can read");
                }

                // An end tag means the recording is over. A live list is fetched again, right away
                // when it brought new segments and otherwise after a wait.
                if (playlist.HasEnd)
                    return true;
                if (segments.Count > 0) {
                    quiet = 0;
                } else {
                    if (++quiet > MaxQuietRefreshes)
                        throw new IOException("the HLS list stopped getting new segments");

                    // Waits half the target duration, but at least 0.25 s: a 6 s target waits 3 s,
                    // a 0.3 s target waits 0.25 s. WaitOne returns true when Stop fires, and that
                    // ends playback with false.
                    var wait = TimeSpan.FromSeconds(Math.Max(MinRefreshSeconds, playlist.TargetSeconds / 2.0));
                    if (Cancel.WaitHandle.WaitOne(wait))
                        return false;
                }
                (text, url) = GetText(url);
            }
        }

        private byte[] GetSegment(Segment segment) {
            byte[] bytes;
            try {
                bytes = GetBytes(segment.Uri, MaxSegmentBytes);
            } catch (HttpFailure failure) when (failure.Status is >= 400 and < 500) {
                _events.Add(new PlayerEvent.Note(
                    "skipped segment " + segment.Sequence.ToString(CultureInfo.InvariantCulture) + ": " + failure.Message));
                return null;
            }

            if (segment.Key == null)
                return bytes;
            if (!_keys.TryGetValue(segment.Key.Uri, out var key)) {
                key = GetBytes(segment.Key.Uri, 64);
                // A key is fetched with a 64-byte cap and must be exactly 16 bytes, the AES-128
                // key size that HLS uses.
                if (key.Length != 16)
                    throw new UnsupportedAudio("HLS key of " + key.Length.ToString(CultureInfo.InvariantCulture) + " bytes");
                _keys[segment.Key.Uri] = key;
            }
            return SegmentCrypto.Decrypt(bytes, key, segment.Key.Iv, segment.Sequence);
        }

        private bool PlayWithSystem(Uri link, string name) {
            IFileDecoder decoder;
            try {
                decoder = _tools.OpenWithSystem(link.AbsoluteUri);
            } catch (UnsupportedAudio) when (name != null) {
                throw new UnsupportedAudio(name);
            }
            using (decoder) {
                while (decoder.Read(_resampler)) {
                    // Cancellation is checked after each successful Read, and Played only has an
                    // effect on its first call.
                    if (Cancel.IsCancellationRequested) return false;
                    Played("system decoder");
                }
                return true;
            }
        }

        private void CheckIsAudio(FrameSplitter splitter, TsDemux demux) {
            // A demuxer that found audio it cannot decode gives a named error; one that found no
            // audio at all means the link is not a stream.
            if (demux != null && demux.Audio == TsAudio.NoDecoder)
                throw new UnsupportedAudio(TsName(demux.StreamType));
            if (demux != null && demux.Audio == TsAudio.NoAudio)
                throw new NotAStream("the stream has no sound");
            // The skip limit counts only while the splitter is unlocked and nothing has played, so
            // losing sync mid-stream does not end playback.
            if (!splitter.IsLocked && !_hasPlayedThisConnection && splitter.SkippedBytes > MaxSkippedBeforeGivingUp)
                throw new NotAStream("no MP3 or AAC sound found");
        }

        /// <summary>
        /// Maps the stream types listed here to names for the error message; any other type shows
        /// its number.
        /// </summary>
        private static string TsName(int streamType) => streamType switch {
            0x11 => "AAC LATM",
            0x81 => "AC-3",
            0x87 => "E-AC-3",
            _ => "stream type " + streamType.ToString(CultureInfo.InvariantCulture)
        };

        private void Played(string format) {
            // Only the first call while the flag is clear counts: it sets the flag, tells the
            // backoff that playback worked, and sends one Playing event.
            if (_hasPlayedThisConnection) return;
            _hasPlayedThisConnection = true;
            _backoff.Played();
            _events.Add(new PlayerEvent.Playing(format));
        }

        private void WriteToRing(ReadOnlySpan<float> frames) {
            // False from WriteAll is treated as a stop, and the exception unwinds out of the
            // decode call that produced these frames.
            if (!Ring.WriteAll(frames, Cancel))
                throw new OperationCanceledException(Cancel);
        }

        private HttpReply Get(Uri link, bool askForTitles)
            => RawHttp.Get(_tools.Connect, link, _tools.UserAgent, askForTitles, Cancel);

        private (string Text, Uri Url) GetText(Uri link) {
            using var reply = Get(link, false);
            using var registration = Cancel.Register(() => reply.Dispose());
            // Lists are decoded as UTF-8 and capped at 256 KiB. The returned Url is the base that
            // later links in the list are resolved against.
            return (Encoding.UTF8.GetString(RawHttp.ReadAll(reply, MaxListBytes)), reply.Url);
        }

        private byte[] GetBytes(Uri link, int maxBytes) {
            using var reply = Get(link, false);
            using var registration = Cancel.Register(() => reply.Dispose());
            return RawHttp.ReadAll(reply, maxBytes);
        }

        private static byte[] Peek(Stream body) {
            var head = new byte[PeekBytes];
            var count = 0;
            // Reads until it has at least 1024 bytes or the body ends, and never more than 4096:
            // reads of 700 and then 500 bytes stop at 1200, and head is trimmed to 1200.
            while (count < 1024) {
                var read = body.Read(head, count, head.Length - count);
                if (read <= 0) break;
                count += read;
            }
            Array.Resize(ref head, count);
            return head;
        }

        private static string ReadText(byte[] head, Stream body) {
            using var stream = new MemoryStream();
            stream.Write(head, 0, head.Length);
            var buffer = new byte[8192];
            // The limit is checked only between reads, so the text can run up to 8191 bytes past
            // 256 KiB. TextDecoding picks the encoding here, while GetText always uses UTF-8.
            while (stream.Length < MaxListBytes) {
                var count = body.Read(buffer, 0, buffer.Length);
                if (count <= 0) break;
                stream.Write(buffer, 0, count);
            }
            return TextDecoding.Decode(stream.ToArray());
        }

        private static void SkipBytes(Stream body, int count, byte[] buffer) {
            while (count > 0) {
                var read = body.Read(buffer, 0, Math.Min(count, buffer.Length));
                // A body that ends early ends the skip as well.
                if (read <= 0) return;
                count -= read;
            }
        }

        private sealed class FrameSink : IFrameSink {
            private readonly StreamPlayer _player;

            public FrameSink(StreamPlayer player) => _player = player;

            public void Frame(FrameFormat format, ReadOnlySpan<byte> frame) {
                // The decoder is made on the first frame and reused for every later frame,
                // including later HLS segments.
                _player._decoder ??= _player._tools.MakeDecoder();
                _player._decoder.Decode(format, frame, _player._resampler);
                _player.Played(format.ToString());
            }
        }
    }
}
