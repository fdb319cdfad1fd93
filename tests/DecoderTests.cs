/*
 * Checks the Media Foundation decoders against a one-second 440 Hz tone that ffmpeg renders, at
 * test time, into a folder owned by each test instance. Stream formats are fed to FrameSplitter,
 * which hands frames to a Sink. The Sink's own MfFrameDecoder turns each frame back into PCM and
 * reports it to the same Sink. Whole files go through MfFileDecoder.Open and repeated Read calls.
 * Both paths are judged on channel count, rate and a total sample count close to one second of
 * audio.
 */
using System.Diagnostics;
using Radio.Adapters;
using Radio.Core;

namespace Radio.Tests;

/// <summary>The Media Foundation decoders on a second of tone that ffmpeg makes at test time.</summary>
public class DecoderTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own unique folder, and Dispose deletes it with everything in it,
    /// so files made by different tests never share a path.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("radio-decoders").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string Make(string name, int rate, int channels, string codec)
    {
        string path = Path.Combine(_folder, name);
        var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
            $"-v error -f lavfi -i sine=frequency=440:sample_rate={rate}:duration=1 -ac {channels} {codec} \"{path}\"") { RedirectStandardError = true })!;
        // Standard error is read to its end before waiting, so ffmpeg can't stall on a full pipe.
        // On a nonzero exit the text becomes the assertion message.
        string errors = ffmpeg.StandardError.ReadToEnd();
        ffmpeg.WaitForExit();
        Assert.True(ffmpeg.ExitCode == 0, errors);
        return path;
    }

    /// <summary>
    /// Works both ends of the decoder. As an IFrameSink it passes each split frame to its own
    /// decoder, which writes back into it as an IPcmSink. Only the running float count and the last
    /// reported format are kept.
    /// </summary>
    private sealed class Sink : IPcmSink, IFrameSink
    {
        public readonly MfFrameDecoder Decoder = new();
        public int Samples, Channels, Rate;

        public void Pcm(ReadOnlySpan<float> samples, int channels, int rate)
        {
            Samples += samples.Length;
            (Channels, Rate) = (channels, rate);
        }

        public void Frame(FrameFormat format, ReadOnlySpan<byte> frame) => Decoder.Decode(format, frame, this);
    }

    [Theory]
    [InlineData("tone.mp3", 44100, 2, "-c:a libmp3lame")]
    [InlineData("tone.aac", 22050, 1, "-c:a aac -f adts")]
    public void StreamFramesComeOutAsPcmOfTheirFormat(string name, int rate, int channels, string codec)
    {
        var sink = new Sink();
        // The decoder is disposed once all bytes are fed; the counters checked afterwards live on
        // the Sink and outlive it.
        using (sink.Decoder)
        {
            new FrameSplitter(sink).Bytes(File.ReadAllBytes(Make(name, rate, channels, codec)));
        }

        // Samples counts floats across all channels. For 22050 Hz mono the allowed range is 19845
        // to 24255, which leaves room for the frame the splitter keeps back and for codec padding.
        Assert.Equal((channels, rate), (sink.Channels, sink.Rate));
        // The splitter holds back the last frame until another header follows it.
        Assert.InRange(sink.Samples, rate * channels * 9 / 10, rate * channels * 11 / 10);
    }

    [Theory]
    [InlineData("song.mp3", "-c:a libmp3lame")]
    [InlineData("song.m4a", "-c:a aac")]
    [InlineData("song.flac", "")]
    [InlineData("song.wav", "")]
    public void SongsReadToTheirEnd(string name, string codec)
    {
        var sink = new Sink();
        using var song = MfFileDecoder.Open(Make(name, 48000, 2, codec));
        int reads = 0;
        while (song.Read(sink)) reads++;

        Assert.False(song.Read(sink));
        Assert.Equal((2, 48000), (sink.Channels, sink.Rate));
        Assert.True(reads > 1);
        Assert.InRange(sink.Samples, 2 * 48000 * 98 / 100, 2 * 48000 * 105 / 100);
    }

    [Fact]
    public void AnUnreadableSongNamesItsFormat()
    {
        string path = Path.Combine(_folder, "broken.mp3");
        // 5000 bytes of 'x' under an .mp3 name hold no audio, so Open must throw UnsupportedAudio
        // whose Format reads MP3.
        File.WriteAllText(path, new string('x', 5000));

        Assert.Equal("MP3", Assert.Throws<UnsupportedAudio>(() => MfFileDecoder.Open(path)).Format);
    }
}
