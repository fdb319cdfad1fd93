using System;
using System.IO;
using Radio.Core;
using static Radio.Adapters.Mf;

namespace Radio.Adapters;

/// <summary>
/// An <see cref="IFrameDecoder"/> on a Media Foundation decoder: raw AAC, MP3 or MP2
/// frames go in one at a time with none of the container around them, so a live stream
/// can decode as it arrives.
/// </summary>
/// <remarks>
/// The sample rate and channel count going in come from the <see cref="FrameFormat"/>;
/// what <see cref="PcmReader"/> sends on comes from the decoder's output type.
/// </remarks>
internal sealed partial class MfFrameDecoder : IFrameDecoder
{
    /// <summary>How many failed frames in a row before the decoder gives up.</summary>
    private const int MaxBadFrames = 50;
    
    /// <summary>How many outputs one frame may give at most.</summary>
    private const int MaxOutputsPerFrame = 64;

    /// <summary>The smallest output buffer made when the decoder writes into ours.</summary>
    private const int MinOutputBytes = 16 * 1024 * 4;

    private readonly PcmReader _pcm = new();
    private string _name = "";

    private nint _activate;
    private nint _transform;

    /// <summary>The frame's bytes on the way in, which keep their space between frames.</summary>
    private nint _inSample;
    private nint _inBuffer;
    private int _inCapacity;

    /// <summary>Ours for the decoder to write into when it doesn't provide its own.</summary>
    private nint _outSample;
    private nint _outBuffer;

    /// <summary>The format the decoder was started for, or null.</summary>
    private Core.FrameFormat? _format;
    private bool _isProvidingSamples;
    private int _badFrames;

    public void Decode(FrameFormat format, ReadOnlySpan<byte> frame, IPcmSink output)
    {
        // A null _format never matches, so the first frame, or the first after a failure or
        // Dispose, starts a decoder.
        if (!format.IsSameAs(_format))
        {
            Start(format);
        }

        FillInput(frame);

        int result = ProcessInput(_transform, _inSample);

        // MF_E_NOTACCEPTING: the decoder wants its output taken before more input
        if (result == unchecked((int)0xC00D36B5))
        {
            // The decoder's pending output is drained once, then this frame is offered again. A
            // second refusal counts as a bad frame.
            Drain(output);
            result = ProcessInput(_transform, _inSample);
        }

        if(result < 0)
        {
            BadFrame(result);
            return;
        }

        Drain(output);
    }

    /// <summary>The AAC config goes in behind a 12-byte HEAACWAVEINFO header.</summary>
    private static byte[] AacUserData(byte[] config)
    {
        // The 12 header bytes stay zero apart from the profile byte. A zero payload type means raw
        // AAC, matching the AacPayloadType set in InputType. For example, a 2-byte config makes a
        // 14-byte blob.
        var data = new byte[12 + config.Length];
        data[2] = 0xFE; // profile and level: not specified
        config.CopyTo(data, 12);
        return data;
    }

    /// <summary>
    /// Takes the first 32-bit float output type the decoder offers, else the first 16-bit PCM one.
    /// </summary>
    private void PickOutputType()
    {
        var chosen = IntPtr.Zero;
        bool isFloat = false;

        uint i = 0;
        // The types returned here are ours to release. Only the kept one survives the loop.
        while (!isFloat)
        {
            int result = GetOutputAvailableType(_transform, i, out var type);
            if (result < 0) break; // no more types to choose from
            
            if(PcmReader.IsFloat(type))
            {
                // A float type replaces any 16-bit type held so far, which is released first.
                Release(chosen);
                chosen = type;
                isFloat = true;
                break;
            }

            // Keep the first 16-bit type in case no float one comes
            if (chosen == IntPtr.Zero && PcmReader.Is16Bit(type))
            {
                chosen = type;
                i++;
                continue;
            }

            Release(type);
            i++;
        }

        if (chosen == IntPtr.Zero)
        {
            throw new UnsupportedAudio(_name);
        }

        try
        {
            Check(SetOutputType(_transform, chosen), "Setting the decoder's output");
            _pcm.ReadType(chosen);
        }
        finally
        {
            // The chosen type is released whether or not setting it worked. _pcm copies what it
            // needs from it in ReadType.
            Release(chosen);
        }

        Check(GetOutputStreamInfo(_transform, out var info), "Reading the decoder's output");
        // When the decoder provides samples, each one it returns is ours and is released in Send.
        _isProvidingSamples = (info.Flags & 0x100) != 0; // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES
        if (!_isProvidingSamples)
        {
            // 16 * 1024 * 4 is 65,536 bytes. The buffer is at least that, or larger when the
            // decoder asks for more.
            MakeOutputSample(Math.Max((int)info.Size, MinOutputBytes));
        }
    }

    /// <summary>Take all the decoder has for a frame, in whatever count it chose to split it in.</summary>
    private unsafe void Drain(IPcmSink output)
    {
        // The cap stops a decoder that never asks for more input from holding the game thread.
        // Stream changes count toward it too.
        for (int i = 0; i < MaxOutputsPerFrame; i++)
        {
            OutputData data = default;
            if (!_isProvidingSamples)
            {
                // The decoder writes into our own output sample.
                SetCurrentLength(_outBuffer, 0);
                // Our buffer's length is reset to 0 before each call so the decoder writes from
                // the start.
                data.Sample = _outSample;
            }

            int result = ProcessOutput(_transform, &data);
            // Events are released on every path, including failures.
            Release(data.Events); // usually null, but what the decoder hands back is ours to release

            // MF_E_TRANSFORM_NEED_MORE_INPUT
            if (result == unchecked((int)0xC00D6D72))
            {
                return;
            }

            // MF_E_TRANSFORM_STREAM_CHANGE: the output type changed
            if (result == unchecked((int)0xC00D6D61))
            {
                // The new output type may need a different output buffer, which PickOutputType
                // makes before the retry.
                PickOutputType();
                continue;
            }

            if (result < 0)
            {
                // Send would release a decoder-provided sample, but it isn't reached on failure,
                // so the sample is released here.
                if (_isProvidingSamples)
                {
                    Release(data.Sample);
                }

                BadFrame(result);
                return;
            }

            // Any good output ends the run of bad frames.
            _badFrames = 0;
            Send(data.Sample, output);
        }
    }

    /// <summary>Frame is not sent on failure and buffer is properly handled.</summary>
    private void BadFrame(int result)
    {
        ProcessMessage(_transform, 0); // MFT_MESSAGE_COMMAND_FLUSH: drop what the bad frame left behind

        // For example, 49 failures in a row are tolerated. The 50th throws.
        if (++_badFrames < MaxBadFrames)
        {
            return;
        }

        // The next Decode starts a fresh decoder.
        _format = null;
        throw new IOException($"The decoder failed {MaxBadFrames} frames in a row (0x{result:X8})", result);
    }

    private void Start(FrameFormat format)
    {
        Close();
        _format = null; // a throw below makes the next frame start over
        _name = Name(format.Codec);

        Ready(_name);
        if (!TryOpenDecoder(format))
        {
            throw new UnsupportedAudio(_name);
        }

        PickOutputType();
        // The output type is set before streaming begins.
        ProcessMessage(_transform, 0x10000000); // MFT_MESSAGE_NOTIFY_BEGIN_STREAMING
        ProcessMessage(_transform, 0x10000003); // MFT_MESSAGE_NOTIFY_START_OF_STREAM

        // _format is set only after every step has succeeded.
        _format = format;
        _badFrames = 0;
    }

    /// <summary>The first decoder transform that takes the format, in _activate and _transform.</summary>
    private bool TryOpenDecoder(FrameFormat format)
    {
        nint type = InputType(format);
        try
        {
            // Every activation object found is ours to release; only the one that took the type is kept.
            foreach (nint activate in FindDecoders(Subtype(format.Codec)))
            {
                if (_transform == IntPtr.Zero && ActivateObject(activate, out nint transform) >= 0)
                {
                    if (SetInputType(transform, type) >= 0)
                    {
                        _activate = activate;
                        _transform = transform;
                        continue;
                    }

                    Release(transform);
                    ShutdownObject(activate);
                }

                Release(activate);
            }

            return _transform != IntPtr.Zero;
        }
        finally
        {
            Release(type);
        }
    }

    private void FillInput(ReadOnlySpan<byte> frame)
    {
        // The input buffer only grows, to at least 4096 bytes. For example, a 600-byte first frame
        // gets 4096 and a later 5000-byte frame gets 5000. The sample and buffer are replaced
        // together.
        if (frame.Length > _inCapacity)
        {
            Release(_inSample);
            Release(_inBuffer);
            _inCapacity = Math.Max(frame.Length, 4096);
            _inBuffer = NewBuffer(_inCapacity);
            _inSample = NewSample();
            AddBuffer(_inSample, _inBuffer);
        }

        unsafe
        {
            Check(Lock(_inBuffer, out var data, out _), "Filling the decoder's input");
            frame.CopyTo(new Span<byte>(data, _inCapacity));
            Unlock(_inBuffer);
        }

        // The current length tells the decoder how much of the larger buffer is this frame.
        SetCurrentLength(_inBuffer, frame.Length);
    }

    /// <summary>A sample of our own for the decoder to write into, when it doesn't provide one.</summary>
    private void MakeOutputSample(int bytes)
    {
        Release(_outSample);
        Release(_outBuffer);
        _outBuffer = NewBuffer(bytes);
        _outSample = NewSample();
        AddBuffer(_outSample, _outBuffer);
    }

    /// <summary>The sample on the way out, whichever buffer the decoder filled in.</summary>
    private void Send(nint sample, IPcmSink output)
    {
        if (!_isProvidingSamples)
        {
            // The decoder wrote into our own output buffer.
            _pcm.Send(_outBuffer, output);
            return;
        }

        nint buffer = IntPtr.Zero;
        try
        {
            Check(ConvertToContiguousBuffer(sample, out buffer), "Reading decoded sound");
            _pcm.Send(buffer, output);
        }
        finally
        {
            Release(buffer);
            Release(sample);
        }
    }

    private void Close()
    {
        Release(_inSample);
        Release(_inBuffer);
        Release(_outSample);
        Release(_outBuffer);
        Release(_transform);
        // Zeroing the handles keeps a later Close or Start from releasing them again.
        _inSample = _inBuffer = _outSample = _outBuffer = _transform = IntPtr.Zero;
        _inCapacity = 0;

        // The activation object is shut down before its last reference is released.
        if (_activate != IntPtr.Zero)
        {
            ShutdownObject(_activate);
            Release(_activate);
            _activate = IntPtr.Zero;
        }
    }

    private static nint InputType(FrameFormat format)
    {
        nint type = NewMediaType();
        SetGuid(type, MajorType, Audio);
        SetGuid(type, Mf.Subtype, Subtype(format.Codec));
        SetUInt32(type, Channels, (uint)format.Channels);
        SetUInt32(type, SampleRate, (uint)format.SampleRate);

        // Raw AAC frames carry no header, so the decoder takes its config from the type.
        if (format.Codec == Codec.Aac)
        {
            SetUInt32(type, BitsPerSample, 16);
            SetUInt32(type, AacPayloadType, 0);
            SetBlob(type, UserData, AacUserData(format.Config));
        }

        return type;
    }

    /// <summary>
    /// Any codec that isn't MP3 or MP2 is treated as AAC, here and in Name.
    /// </summary>
    private static Guid Subtype(Codec codec) => codec switch
    {
        Codec.Mp3 => Mp3,
        Codec.MpegLayer12 => Mpeg,
        _ => Aac
    };

    private static string Name(Codec codec) => codec switch
    {
        Codec.Mp3 => "MP3",
        Codec.MpegLayer12 => "MP2",
        _ => "AAC"
    };

    public void Dispose()
    {
        Close();
        _format = null; // the next frame starts a new decoder
    }
}
