using System;
using System.IO;
using System.Runtime.InteropServices;
using Radio.Core;
using static Radio.Adapters.Mf;

namespace Radio.Adapters;

/// <summary>
/// An <see cref="IFileDecoder"/> on Media Foundation's source reader, which opens, unpacks
/// and decodes a file or link in one.
/// </summary>
/// <remarks>
/// The reader is asked for float PCM, else 16-bit PCM, and <see cref="PcmReader"/> reads
/// whatever it settled on.
/// </remarks>
internal sealed partial class MfFileDecoder : IFileDecoder
{
    private readonly PcmReader _pcm = new();
    private nint _reader;

    private MfFileDecoder(nint reader) => _reader = reader;

    public static IFileDecoder Open(string pathOrLink)
    {
        // The format's name, for messages, from the file's or the link's extension.
        string format = FormatName(pathOrLink);
        Ready(format);

        int result = NewSourceReader(pathOrLink, out var reader);
        if (result < 0)
        {
            // Codes that mean an unsupported format become UnsupportedAudio, so the caller can
            // name the format. Other codes become an IOException carrying the HRESULT.
            throw IsUnsupported(result)
                ? new UnsupportedAudio(format)
                : new IOException($"Windows couldn't open it (0x{result:X8})", result);
        }

        var decoder = new MfFileDecoder(reader);
        try
        {
            // Ask the reader for PCM it can hand on
            decoder.AskForFloats(format);
            return decoder;
        }
        catch
        {
            // A failed setup disposes the decoder, releasing the reader that was just opened.
            decoder.Dispose();
            throw;
        }
    }

    /// <summary>Keeps only the first audio stream and asks for float PCM, else 16-bit PCM.</summary>
    private void AskForFloats(string format)
    {
        // Everything is deselected first, so only the first audio stream stays selected.
        SetStreamSelection(_reader, 0xFFFFFFFE, false); // MF_SOURCE_READER_ALL_STREAMS: none of them
        int result = SetStreamSelection(_reader, 0xFFFFFFFD, true); // MF_SOURCE_READER_FIRST_AUDIO_STREAM
        
        if (result < 0)
        {
            throw IsUnsupported(result)
                ? new UnsupportedAudio(format)
                : new IOException($"Windows found no sound in it (0x{result:X8})", result);
        }

        // Float first, 16-bit PCM if the reader won't give float.
        int typeResult = TrySetOutput(Float, bits: 32);
        // 16-bit PCM is tried only when float was refused. If both fail, the second attempt's
        // error is the one reported.
        if (typeResult < 0) typeResult = TrySetOutput(Pcm, bits: 16);
        if (typeResult < 0)
        {
            throw IsUnsupported(typeResult)
                ? new UnsupportedAudio(format)
                : new IOException($"Windows couldn't decode it (0x{typeResult:X8})", typeResult);
        }

        // The reader fills in the rate and channel count of the type it chose.
        ReadType();
    }

    private int TrySetOutput(Guid subtype, uint bits)
    {
        nint type = NewMediaType();
        try
        {
            SetGuid(type, MajorType, Audio);
            SetGuid(type, Subtype, subtype);
            SetUInt32(type, BitsPerSample, bits);
            // Our reference to the type is released whether or not the reader accepted it.
            return SetCurrentMediaType(_reader, type);
        }
        finally
        {
            Release(type);
        }
    }

    /// <summary>What the reader's output type says, for the PCM stream the decoder takes.</summary>
    private void ReadType()
    {
        Check(GetCurrentMediaType(_reader, out nint type), "Reading the song's format");
        try
        {
            _pcm.ReadType(type);
        }
        finally
        {
            Release(type);
        }
    }
    
    /// <summary>The next sample the reader decodes, sent on; false at the end of the song.</summary>
    public bool Read(IPcmSink output)
    {
        while (true)
        {
            Check(ReadSample(_reader, out uint flags, out nint sample), "Reading the song");
            if ((flags & 0x20) != 0) ReadType(); // MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED
            if (sample != IntPtr.Zero)
            {
                try
                {
                    Send(sample, output);
                }
                finally
                {
                    Release(sample);
                }

                return true;
            }

            // Without a sample and not at the end, the reader only marked a gap: read on.
            if ((flags & 0x2) != 0) return false; // MF_SOURCE_READERF_ENDOFSTREAM
        }
    }

    /// <summary>Turn a buffer into the sound to be sent out frame by frame.</summary>
    private void Send(nint sample, IPcmSink output)
    {
        Check(ConvertToContiguousBuffer(sample, out nint buffer), "Reading the song");
        try
        {
            _pcm.Send(buffer, output);
        }
        finally
        {
            Release(buffer);
        }
    }

    /// <summary>The format of the song by its downloaded file name or its download link.</summary>
    private static string FormatName(string pathOrLink)
    {
        // For a link, only its path is used, so a query after it doesn't end up in the extension.
        // Local paths and file links are used as they are.
        string name = Uri.TryCreate(pathOrLink, UriKind.Absolute, out var uri) && !uri.IsFile
            ? uri.AbsolutePath
            : pathOrLink;

        string extension = Path.GetExtension(name).TrimStart('.').ToUpperInvariant();
        // A name without an extension still gives readable text for messages.
        return extension.Length == 0 ? "an unknown format" : extension;
    }

    public void Dispose()
    {
        Release(_reader);
        // Zeroing the handle keeps a second Dispose from releasing the reader again.
        _reader = IntPtr.Zero;
    }
}
