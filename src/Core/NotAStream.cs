/*
 * Exception thrown when a link's answer is not playable audio.
 */
using System;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Radio.Core {
    public sealed class NotAStream : Exception {
        public NotAStream(string message) : base(message) { }
    }
}
