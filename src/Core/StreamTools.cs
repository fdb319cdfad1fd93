/*
 * Bundles what StreamPlayer needs from outside: the HTTP connector, a frame decoder factory, the
 * system file opener and the user agent string.
 */
using System;

namespace Radio.Core {
    public sealed class StreamTools {
        public StreamTools(Connector connect, Func<IFrameDecoder> makeDecoder,
                           FileOpener openWithSystem, string userAgent) {
            Connect = connect;
            MakeDecoder = makeDecoder;
            OpenWithSystem = openWithSystem;
            UserAgent = userAgent;
        }

        public Connector Connect { get; }
        public Func<IFrameDecoder> MakeDecoder { get; }
        public FileOpener OpenWithSystem { get; }
        public string UserAgent { get; }
    }
}
