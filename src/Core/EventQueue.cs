/*
 * Queues player events so that another thread can drain them with TryTake. Once 256 are waiting,
 * new events are dropped, except for failures and endings, which are always queued.
 */
using System.Collections.Concurrent;

namespace Radio.Core;

public sealed class EventQueue
{
    private const int MaxWaiting = 256;

    private readonly ConcurrentQueue<PlayerEvent> _events =
        new ConcurrentQueue<PlayerEvent>();
    
    public void Add(PlayerEvent playerEvent)
    {
        // Failures and endings always get through, whatever the count is.
        if (playerEvent is PlayerEvent.Failed or PlayerEvent.Ended ||
            _events.Count < MaxWaiting)
            _events.Enqueue(playerEvent);
    }

    public bool TryTake(out PlayerEvent playerEvent)
    {
        return _events.TryDequeue(out playerEvent);
    }
}
