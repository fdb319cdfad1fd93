using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Radio.Core {

    public sealed partial class StreamPlayer {
        /// <summary>
        /// Connects to the link again and again until the source ends, fails for good, or Stop is
        /// called. Stop ends it quietly, with no Failed event, during a wait as well.
        /// </summary>
        private void RunUntilDone() {
            while (!Cancel.IsCancellationRequested) {
                // Every connection starts fresh, so the first frame of each announces Playing and
                // the resampler does not join the old connection's sound to the new one.
                _hasPlayedThisConnection = false;
                _resampler.Reset();
                _events.Add(new PlayerEvent.Connecting());

                string detail;
                try {
                    if (Open(_link, 0)) {
                        // Whatever is left in the ring plays out even when it is under the
                        // prebuffer.
                        Ring.Finish();
                        _events.Add(new PlayerEvent.Ended());
                        return;
                    }
                    // A live body that closes is a dropped connection like any other.
                    detail = "the station closed the connection";
                } catch (Exception) when (Cancel.IsCancellationRequested) {
                    return;
                } catch (NotAStream error) {
                    _events.Add(new PlayerEvent.Failed(Trouble.NotAStream, error.Message));
                    return;
                } catch (UnsupportedAudio error) {
                    _events.Add(new PlayerEvent.Failed(Trouble.Unsupported, error.Format));
                    return;
                } catch (HttpFailure error) when (error.Status is >= 400 and < 500) {
                    _events.Add(new PlayerEvent.Failed(Trouble.Refused, error.Status.ToString(CultureInfo.InvariantCulture)));
                    return;
                } catch (Exception error) when (error is HttpFailure or IOException or SocketException or AuthenticationException) {
                    // A 5xx, a status-less failure, a dead host or a dropped connection: tried
                    // again.
                    detail = error.Message;
                } catch (Exception error) {
                    // Anything else would end the process from this thread, so it ends the run.
                    _events.Add(new PlayerEvent.Failed(Trouble.CannotConnect, error.GetType().Name + ": " + error.Message));
                    return;
                }

                var wait = _backoff.Next();
                if (wait == null) {
                    _events.Add(new PlayerEvent.Failed(Trouble.CannotConnect, detail));
                    return;
                }
                _events.Add(new PlayerEvent.Retrying(wait.Value, Trouble.CannotConnect, detail));
                // A signalled wait means Stop was called.
                if (Cancel.WaitHandle.WaitOne(TimeSpan.FromSeconds(wait.Value)))
                    return;
            }
        }
    }
}
