namespace Radio.Core;

/// <summary>
/// Any decoded rate to 48 kHz stereo for the <see cref="StereoWriter" />, with a four-point
/// cubic interpolation in between; for a 44.1 kHz Web Radio stream that is cheap enough.
/// </summary>
/// <remarks>
/// So that the play position does not judder where two decoded pieces meet, the input from
/// one frame before the current position on is kept for the next piece.
/// </remarks>
public sealed class Resampler : IPcmSink
{
    /// <summary>The input frames contributing to an output frame: three behind, resp 1 ahead.</summary>
    private const int History = 3;

    private readonly StereoWriter _output;

    // work[0] is the reserved amount from the previous piece, inputs[i+1] otherwise
    private float[] _work = new float[8192];
    private int _workFrames;

    // the output instant, in input frames counted from the start of _work
    private double _position;
    private int _rate;
    private float[] _out = new float[8192];

    public Resampler(StereoWriter output)
    {
        _output = output;
    }

    public void Reset()
    {
        _workFrames = 0;
        _rate = 0;
    }

    public void Pcm(ReadOnlySpan<float> samples, int channels, int rate)
    {
        if (channels <= 0 || rate <= 0)
        {
            return;
        }
        int frames = samples.Length / channels;
        if (frames == 0)
        {
            return;
        }
        // A new rate drops the kept frames, which were spaced for the old rate.
        if (rate != _rate) // Per stream, the track changes rate not
        {
            _rate = rate;
            _workFrames = 0;
            // Starting at 1 makes the zeroed frame that AppendStereo puts at index 0 the left
            // neighbor of the first output.
            _position = 1;
        }
        // At 48 kHz the work buffer is bypassed and frames go straight out.
        if (rate == SampleRing.Rate) // no bridging needed: Same timing as 48
        {
            WriteStereo(samples, channels, frames);
            return;
        }
        AppendStereo(samples, channels, frames);
        Resample();
    }

    private void WriteStereo(ReadOnlySpan<float> samples, int channels, int frames)
    {
        if (channels == SampleRing.Channels)
        {
            // Stereo input is passed through without a copy.
            _output(samples[..(frames * 2)]);
            return;
        }
        Grow(ref _out, frames * 2);
        ToStereo(samples, channels, frames, _out);
        _output(_out.AsSpan(0, frames * 2));
    }

    private void AppendStereo(ReadOnlySpan<float> samples, int channels, int frames)
    {
        if (_workFrames == 0) // Object beginning: No left neighbor, which _position = 1 makes sure of
        {
            Grow(ref _work, 2);
            _work[0] = 0;
            _work[1] = 0;
            _workFrames = 1;
        }
        Grow(ref _work, (_workFrames + frames) * 2);
        ToStereo(samples, channels, frames, _work.AsSpan(_workFrames * 2));
        _workFrames += frames;
    }

    private void Resample()
    {
        // Input frames per output frame, e.g. 44100 / 48000 = 0.91875.
        double step = (double)_rate / SampleRing.Rate;
        // Upper bound on the outputs of this call. The +2 covers rounding.
        int max = (int)((_workFrames - _position) / step) + 2;
        Grow(ref _out, max * 2);
        int count = 0;
        while (true)
        {
            int i = (int)_position;
            // Hermite reads frames i-1 to i+2, so i+2 must already be in _work.
            if (i + 2 >= _workFrames) // The next one needs a frame we do not have yet
            {
                break;
            }
            float t = (float)(_position - i);
            _out[(count * 2)] = Hermite(_work, i, 0, t);
            _out[(count * 2) + 1] = Hermite(_work, i, 1, t);
            count++;
            _position += step;
        }
        if (count > 0)
        {
            _output(_out.AsSpan(0, count * 2));
        }

        // The still remembered tail to the start, so that _position >= 1 stays for the next
        // piece, its first sample is a left neighbor then.
        int from = Math.Max(0, (int)_position - 1);
        int remaining = _workFrames - from;
        Array.Copy(_work, from * 2, _work, 0, remaining * 2);
        _workFrames = remaining;
        _position -= from;
    }

    /// <summary>
    /// Point between frame <paramref name="i" /> and the next, with <paramref name="t" /> as distance:
    /// built from its four neighbors, it passes exactly through the two in the middle.
    /// </summary>
    private static float Hermite(float[] w, int i, int side, float t)
    {
        // Frames are interleaved: side 0 is left, 1 is right.
        float xm1 = w[((i - 1) * 2) + side];
        float x0 = w[(i * 2) + side];
        float x1 = w[((i + 1) * 2) + side];
        float x2 = w[((i + 2) * 2) + side];
        float c1 = 0.5f * (x1 - xm1);
        float c2 = xm1 - (2.5f * x0) + (2 * x1) - (0.5f * x2);
        float c3 = (0.5f * (x2 - xm1)) + (1.5f * (x0 - x1));
        // At t = 0 this yields x0, at t = 1 exactly x1.
        return ((((c3 * t) + c2) * t) + c1) * t + x0;
    }

    /// <summary>Interleaved samples of <paramref name="channels" /> at the start, stereo interleaved at its end.</summary>
    private static void ToStereo(ReadOnlySpan<float> samples, int channels, int frames, Span<float> output)
    {
        for (int i = 0; i < frames; i++)
        {
            float left = samples[i * channels];
            // Mono is copied to both sides. With more than two channels only the first two are
            // kept.
            float right = channels == 1 ? left : samples[i * channels + 1];
            output[i * 2] = left;
            output[(i * 2) + 1] = right;
        }
    }

    // Buffers without a locked size like the writer's ones are: A first or atypical piece has to fit too.
    private static void Grow(ref float[] buffer, int length)
    {
        if (buffer.Length < length)
        {
            // Growing to at least double keeps repeated growth rare.
            Array.Resize(ref buffer, Math.Max(length, buffer.Length * 2));
        }
    }
}
