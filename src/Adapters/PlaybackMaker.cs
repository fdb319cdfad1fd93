using System;
using System.Collections.Generic;
using Radio.Core;

namespace Radio.Adapters;

/// <summary>
/// <see cref="IPlaybackMaker"/> on the radio's network and Media Foundation. Every player it
/// makes is started before it is handed out, so nothing else calls <see cref="IPlayback.Start"/>.
/// </summary>
internal sealed class PlaybackMaker(Network network) : IPlaybackMaker
{
    /// <summary>
    /// One set for every station. A frame decoder holds one codec's state, so each player is
    /// given a new one.
    /// </summary>
    private readonly StreamTools _tools = new(network.Connect, () => new MfFrameDecoder(), MfFileDecoder.Open, Network.UserAgent);

    public IPlayback Stream(Uri link) => Started(new StreamPlayer(link, _tools));

    public IPlayback Songs(IReadOnlyList<string> paths, int first) => Started(new FilePlayer(paths, first, MfFileDecoder.Open));

    private static IPlayback Started(IPlayback playback)
    {
        playback.Start();
        return playback;
    }
}
