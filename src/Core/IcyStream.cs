using System;
using System.IO;

namespace Radio.Core {

    /// <summary>
    /// The audio of an ICY body with the metadata blocks taken out. After every interval bytes of
    /// audio the station sends one length byte, then that many times 16 bytes of text such as
    /// StreamTitle='Artist - Song';. Each StreamTitle is handed on as it is read.
    /// </summary>
    public sealed class IcyStream : ReadOnlyStream {
        private readonly Stream _body;
        private readonly int _interval;
        private readonly Action<string> _onTitle;
        private int _untilBlock;

        public IcyStream(Stream body, int interval, Action<string> onTitle) {
            _body = body;
            _interval = interval;
            _onTitle = onTitle;
            _untilBlock = interval;
        }

        /// <summary>
        /// Never reads past the next block, so audio and text never share a read. 0 means the body
        /// ended, also when it ended inside a block.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) {
            if (count == 0)
                return 0;
            if (_untilBlock == 0) {
                if (!ReadBlock())
                    return 0;
                _untilBlock = _interval;
            }
            var read = _body.Read(buffer, offset, Math.Min(count, _untilBlock));
            if (read > 0)
                _untilBlock -= read;
            return read;
        }

        /// <summary>
        /// The block may arrive over several reads. A block of length 0 means the title stays as
        /// it is.
        /// </summary>
        private bool ReadBlock() {
            var length = _body.ReadByte();
            if (length < 0)
                return false;
            var block = new byte[length * 16];
            for (var at = 0; at < block.Length; ) {
                var read = _body.Read(block, at, block.Length - at);
                if (read <= 0)
                    return false;
                at += read;
            }
            var title = Title(TextDecoding.Decode(block).TrimEnd('\0'));
            if (title != null)
                _onTitle(title);
            return true;
        }

        /// <summary>
        /// A title may itself hold an apostrophe, so it runs to the "';" that ends the field, or to
        /// the last apostrophe when there is none.
        /// </summary>
        private static string Title(string text) {
            const string Field = "StreamTitle='";
            var start = text.IndexOf(Field, StringComparison.Ordinal);
            if (start < 0)
                return null;
            start += Field.Length;
            var end = text.IndexOf("';", start, StringComparison.Ordinal);
            if (end < 0)
                end = text.LastIndexOf('\'');
            return end >= start ? text.Substring(start, end - start).Trim() : text.Substring(start).Trim();
        }
    }
}
