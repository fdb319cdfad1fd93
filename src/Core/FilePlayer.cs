using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Radio.Core;

/// <summary>
///   Plays the songs in a folder one after the other through the record player, each file until
///   it is over and then the next, going around as the list does. A song that cannot be read is
///   skipped, so that one odd file never ends the list; when none of them can be read, the run
///   says so and ends instead of going around forever.
/// </summary>
public sealed class FilePlayer : IPlayback {
    /// <summary>
    ///   How many seconds of sound the ring holds, enough to ride through the odd slow file
    ///   operation without an underrun.
    /// </summary>
    public const double BufferSeconds = 8;

    /// <summary>
    ///   What has to be in the buffer before the sound starts, so the start of a track is not
    ///   where a slow first read shows in the sound.
    /// </summary>
    public const double PrebufferSeconds = 0.3;

    /// <summary>
    /// The list is held as given. Song indices in events refer to it.
    /// </summary>
    private readonly IReadOnlyList<string> _files;
    private readonly int _first;
    private readonly FileOpener _open;
    private readonly Resampler _resampler;
    private readonly CancellationTokenSource _stop = new CancellationTokenSource();
    private readonly EventQueue _events = new EventQueue();

    public FilePlayer(IReadOnlyList<string> files, int first, FileOpener open) {
        _files = files;
        _first = first;
        _open = open;
        // The ring exists from construction, before Start, so the caller can read it right away.
        Ring = new SampleRing(BufferSeconds, PrebufferSeconds);
        _resampler = new Resampler(WriteToRing);
    }

    public SampleRing Ring { get; }

    private CancellationToken Cancel => _stop.Token;

    public void Start() {
        // A background thread, so a song still playing does not keep the game's process alive.
        new Thread(Run) { IsBackground = true, Name = "Radio music folder" }.Start();
    }

    public bool TryTakeEvent(out PlayerEvent playerEvent) => _events.TryTake(out playerEvent);

    public void Stop() {
        try {
            _stop.Cancel();
        } catch (ObjectDisposedException) {
            // Already gone, so there is nothing left to stop.
        }
    }

    private void Run() {
        if (_files.Count == 0) {
            _events.Add(new PlayerEvent.Failed(Trouble.NoSongs, "the folder is empty"));
            return;
        }

        // A first index out of range starts at song 0.
        int index = _first >= 0 && _first < _files.Count ? _first : 0;
        int unreadable = 0;
        while (!Cancel.IsCancellationRequested) {
            try {
                if (!PlaySong(index)) {
                    throw new InvalidDataException("the song has no sound");
                }

                // Counts failures in a row. With 3 songs it gives up only after 3 straight
                // failures, and any song that plays resets the count.
                unreadable = 0;
            } catch (Exception) when (Cancel.IsCancellationRequested) {
                return;
            } catch (Exception error) {
                _events.Add(new PlayerEvent.SongSkipped(index, error is UnsupportedAudio audio
                    ? audio.Format
                    : error.GetType().Name + ": " + error.Message));
                if (++unreadable >= _files.Count) {
                    _events.Add(new PlayerEvent.Failed(Trouble.NoSongs, "none of the songs could be read"));
                    return;
                }
            }

            // Wraps around, so the list repeats until stopped.
            index = (index + 1) % _files.Count;
            // Whatever the next file is decodes against a fresh clock.
            _resampler.Reset();
        }
    }

    /// <summary>
    ///   Decodes one file straight into the ring, resampling as it goes. Returns once the file
    ///   is over; false when nothing came out of it, which is what a file whose sound the decoder
    ///   cannot read looks like.
    /// </summary>
    private bool PlaySong(int index) {
        // SongStarts carries the ring position where this song's sound begins.
        long before = Ring.WrittenFrames;
        using IFileDecoder file = _open(_files[index]);
        // Sent only after the file opens. A file that fails to open reports only SongSkipped.
        _events.Add(new PlayerEvent.SongStarts(index, before));
        while (file.Read(_resampler)) {
            if (Cancel.IsCancellationRequested) {
                // The caller's loop sees the cancel and ends.
                return true;
            }
        }

        return Ring.WrittenFrames > before;
    }

    private void WriteToRing(ReadOnlySpan<float> frames) {
        // WriteAll returns false once stopped. Throwing unwinds out of the decoder back to Run,
        // where the cancel filter ends the run.
        if (!Ring.WriteAll(frames, Cancel)) {
            throw new OperationCanceledException(Cancel);
        }
    }
}
