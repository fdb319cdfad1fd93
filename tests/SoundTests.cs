/*
 * Writes three seconds of a 440 Hz tone into a SampleRing and plays it through FmodOutput at half
 * volume. FMODUnity.RuntimeManager records the speaker to a WAV file meanwhile. Playback is then
 * stopped and the file read back. The header must say 48 kHz stereo with a data size that matches
 * the file. The last half second before stop must carry the tone at the set level, and everything
 * from 0.2 s after stop must be silent.
 */
using Radio.Adapters;
using Radio.Core;

namespace Radio.Tests;

/// <summary>The output path: a ring played through FmodOutput into the FMOD stand-in's speaker WAV.</summary>
[Collection("FMOD")]
public class SoundTests
{
    [Fact]
    public void ToneComesOutAtTheVolumeSetAndStopSilencesIt()
    {
        string wav = Path.Combine(Path.GetTempPath(), $"speaker-{Guid.NewGuid():N}.wav");
        FMODUnity.RuntimeManager.Start(wav);
        try
        {
            var ring = new SampleRing(3, 0.1);
            var tone = new float[SampleRing.Rate * 3 * 2];
            // The samples are interleaved stereo. i / 2 is the frame index, so both channels of a
            // frame get the same value.
            for (int i = 0; i < tone.Length; i++) tone[i] = 0.8f * MathF.Sin(2 * MathF.PI * 440 * (i / 2) / SampleRing.Rate);
            ring.Write(tone);
            var logged = new List<string>();
            var output = new FmodOutput(logged.Add);
            output.SetVolume(0.5f);
            output.Play(ring);
            Thread.Sleep(1500);
            // The file size when Stop is called marks where playback ended. Data starts 44 bytes
            // in, with 4 bytes a frame, which gives playedEnd.
            long playedBytes = new FileInfo(wav).Length;
            output.Stop();
            Thread.Sleep(700);
            FMODUnity.RuntimeManager.Close();

            byte[] bytes = File.ReadAllBytes(wav);
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
            Assert.Equal(48000, BitConverter.ToInt32(bytes, 24));
            Assert.Equal(2, BitConverter.ToInt16(bytes, 22));
            Assert.Equal(bytes.Length - 44, BitConverter.ToInt32(bytes, 40));
            int frames(double seconds) => (int)(seconds * SampleRing.Rate);
            int playedEnd = (int)(playedBytes - 44) / 4;
            var (rms, crossings) = Measure(bytes, playedEnd - frames(0.5), frames(0.5));
            // An amplitude of 0.8 at volume 0.5 is a 0.4 sine. Its RMS is 0.4/√2 ≈ 0.283, and 3%
            // either way is allowed.
            Assert.InRange(rms, 0.4 / Math.Sqrt(2) * 0.97, 0.4 / Math.Sqrt(2) * 1.03);
            Assert.InRange(crossings, 438, 442); // 220 cycles in 0.5 s
            Assert.Equal(0, Measure(bytes, playedEnd + frames(0.2), (bytes.Length - 44) / 4 - playedEnd - frames(0.2)).rms);
            Assert.Empty(logged);
        }
        finally
        {
            FMODUnity.RuntimeManager.Close();
            File.Delete(wav);
        }
    }

    /// <summary>RMS and zero crossings of the left channel over <paramref name="count"/> frames.</summary>
    private static (double rms, int crossings) Measure(byte[] wav, int start, int count)
    {
        // Requires more than a quarter second of frames and a start that isn't negative.
        Assert.True(count > SampleRing.Rate / 4 && start >= 0);
        double sum = 0, last = 0;
        int crossings = 0;
        for (int i = start; i < start + count; i++)
        {
            // Takes the left 16-bit sample of each 4-byte frame after the 44-byte header and
            // scales it to the range -1 to 1.
            double a = BitConverter.ToInt16(wav, 44 + i * 4) / 32768.0;
            sum += a * a;
            // A crossing is counted whenever the sign changes between neighbouring samples; zero
            // counts as positive.
            if (i > start && (a < 0) != (last < 0)) crossings++;
            last = a;
        }
        return (Math.Sqrt(sum / count), crossings);
    }
}
