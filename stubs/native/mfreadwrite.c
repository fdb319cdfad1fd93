/* Stand-in for Windows' mfreadwrite.dll (Media Foundation source reader):
   MFCreateSourceReaderFromURL opens a file or an http(s) link of the kinds Windows reads (MP3,
   M4A/MP4, AAC, WMA, WAV, FLAC) with FFmpeg's libavformat, and its IMFSourceReader decodes the
   first audio stream to float or 16-bit PCM at the stream's rate and channels. Media types,
   samples and buffers come from mfplat. The vtable keeps the slot order of mingw-w64's
   mfreadwrite.h; the slots nobody calls answer E_NOTIMPL. */
#include "mf.h"
#include <libavformat/avformat.h>

#define FIRST_AUDIO_STREAM 0xFFFFFFFD /* MF_SOURCE_READER_FIRST_AUDIO_STREAM */
#define ALL_STREAMS 0xFFFFFFFE        /* MF_SOURCE_READER_ALL_STREAMS */

typedef struct {
    Obj obj;
    AVIOContext *io;       /* the file's or link's bytes */
    AVFormatContext *fmt;
    int audio, selected;   /* the first audio stream (-1: none), and whether it is read */
    AVCodecContext *ctx;   /* opened by SetCurrentMediaType */
    int kind;              /* 1 float, 0 16-bit */
    int rate, channels;
    AVPacket *packet;
    AVFrame *frame, *pcm;
    SwrContext *swr;
    int ending;            /* the file has ended: the decoder, then the converter, give what they hold */
    int64_t samples;       /* sample frames handed out, for the time stamps */
} Reader;

/* Whether a stream number names the first audio stream. */
static HRESULT audio_stream(Reader *r, uint32_t stream) {
    return r->audio >= 0 && (stream == FIRST_AUDIO_STREAM || stream == (uint32_t)r->audio) ? S_OK : MF_E_INVALIDSTREAMNUMBER;
}

static HRESULT set_selection(Reader *r, uint32_t stream, int selected) {
    if (stream == ALL_STREAMS) { r->selected = selected && r->audio >= 0; return S_OK; }
    if (audio_stream(r, stream) == S_OK) { r->selected = selected; return S_OK; }
    return stream < r->fmt->nb_streams ? S_OK : MF_E_INVALIDSTREAMNUMBER;
}

static HRESULT current_type(Reader *r, uint32_t stream, void **type) {
    HRESULT hr = audio_stream(r, stream);
    if (hr < 0) return hr;
    if (!type) return E_POINTER;
    if (!r->ctx) return MF_E_INVALIDREQUEST;
    return (*type = pcm_type(r->kind, r->channels, r->rate)) ? S_OK : E_OUTOFMEMORY;
}

/* Takes float or 16-bit PCM; the stream's decoder is opened the first time. */
static HRESULT set_type(Reader *r, uint32_t stream, uint32_t *reserved, void *type) {
    HRESULT hr = audio_stream(r, stream);
    if (hr < 0) return hr;
    int kind = type ? pcm_kind(type) : -1;
    if (kind < 0) return MF_E_INVALIDMEDIATYPE;
    if (!r->ctx) {
        AVCodecParameters *par = r->fmt->streams[r->audio]->codecpar;
        const AVCodec *codec = avcodec_find_decoder(par->codec_id);
        if (!codec || !(r->ctx = avcodec_alloc_context3(codec)) || avcodec_parameters_to_context(r->ctx, par) < 0
            || avcodec_open2(r->ctx, codec, NULL) < 0 || r->ctx->sample_rate <= 0 || r->ctx->ch_layout.nb_channels <= 0) {
            avcodec_free_context(&r->ctx);
            return MF_E_TOPO_CODEC_NOT_FOUND;
        }
        r->rate = r->ctx->sample_rate;
        r->channels = r->ctx->ch_layout.nb_channels;
    }
    r->kind = kind;
    return S_OK;
}

/* The PCM in r->pcm as a sample with one buffer. */
static HRESULT make_sample(Reader *r, void **sample) {
    void *buffer;
    uint8_t *data;
    uint32_t bytes = r->pcm->nb_samples * r->channels * (r->kind ? 4 : 2);
    HRESULT hr = MFCreateMemoryBuffer(bytes, &buffer);
    if (hr < 0) return hr;
    Lock(buffer, &data, NULL, NULL);
    memcpy(data, r->pcm->data[0], bytes);
    Unlock(buffer);
    SetCurrentLength(buffer, bytes);
    if ((hr = MFCreateSample(sample)) >= 0) AddBuffer(*sample, buffer);
    Release(buffer);
    return hr;
}

/* The next decoded sample, waiting for it; no sample and MF_SOURCE_READERF_ENDOFSTREAM at the end. */
static HRESULT read_sample(Reader *r, uint32_t stream, uint32_t control, uint32_t *actual, uint32_t *flags, int64_t *time, void **sample) {
    HRESULT hr = audio_stream(r, stream);
    if (hr < 0) return hr;
    if (!flags || !sample) return E_POINTER;
    if (!r->selected || !r->ctx) return MF_E_INVALIDREQUEST;
    *sample = NULL;
    *flags = 0;
    if (actual) *actual = r->audio;
    while (1) {
        int e = avcodec_receive_frame(r->ctx, r->frame);
        if (e == AVERROR_EOF && r->ending == 2) { *flags = 0x2; return S_OK; } /* MF_SOURCE_READERF_ENDOFSTREAM */
        if (e == 0 || e == AVERROR_EOF) {
            if (e == AVERROR_EOF) r->ending = 2; /* the decoder is empty: last, what the converter holds */
            e = to_pcm(&r->swr, r->pcm, e == 0 ? r->frame : NULL, r->kind, r->channels, r->rate);
            av_frame_unref(r->frame);
            if (e < 0) { *flags = 0x1; return E_FAIL; } /* MF_SOURCE_READERF_ERROR */
            if (!r->pcm->nb_samples) continue;
            if (time) *time = r->samples * 10000000 / r->rate;
            r->samples += r->pcm->nb_samples;
            return make_sample(r, sample);
        }
        if (e != AVERROR(EAGAIN)) continue; /* a frame that doesn't decode is passed over */
        e = av_read_frame(r->fmt, r->packet);
        if (e == AVERROR_EOF || (e < 0 && r->fmt->pb && avio_feof(r->fmt->pb))) { r->ending = 1; avcodec_send_packet(r->ctx, NULL); continue; }
        if (e < 0) { *flags = 0x1; return E_FAIL; }
        if (r->packet->stream_index == r->audio) avcodec_send_packet(r->ctx, r->packet);
        av_packet_unref(r->packet);
    }
}

static void reader_done(Obj *o) {
    Reader *r = (Reader *)o;
    avcodec_free_context(&r->ctx);
    avformat_close_input(&r->fmt);
    avio_closep(&r->io);
    av_packet_free(&r->packet);
    av_frame_free(&r->frame);
    av_frame_free(&r->pcm);
    swr_free(&r->swr);
    free(r);
}

static void *reader_vtbl[13] = { [0 ... 12] = notimpl, [1] = addref, [2] = release, [4] = set_selection,
    [6] = current_type, [7] = set_type, [9] = read_sample };

/* The containers Windows has byte stream handlers for, by FFmpeg's demuxer names. */
static int windows_reads(const char *name) {
    static const char *const known[] = { "mp3", "mov", "aac", "asf", "wav", "flac" };
    for (int i = 0; i < 6; i++) {
        size_t n = strlen(known[i]);
        if (!strncmp(name, known[i], n) && (name[n] == 0 || name[n] == ',')) return 1;
    }
    return 0;
}

/* url: UTF-16, a file path or a link. */
HRESULT MFCreateSourceReaderFromURL(const uint16_t *url, void *attributes, void **out) {
    if (!url || !out) return E_POINTER;
    *out = NULL;
    char path[4096];
    size_t n = 0;
    for (; *url && n < sizeof path - 4; url++) { /* UTF-16 to UTF-8 */
        uint32_t c = *url;
        if (c >= 0xD800 && c < 0xDC00 && url[1] >= 0xDC00 && url[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++url - 0xDC00);
        if (c < 0x80) path[n++] = c;
        else if (c < 0x800) { path[n++] = 0xC0 | c >> 6; path[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { path[n++] = 0xE0 | c >> 12; path[n++] = 0x80 | (c >> 6 & 63); path[n++] = 0x80 | (c & 63); }
        else { path[n++] = 0xF0 | c >> 18; path[n++] = 0x80 | (c >> 12 & 63); path[n++] = 0x80 | (c >> 6 & 63); path[n++] = 0x80 | (c & 63); }
    }
    path[n] = 0;

    Reader *r = new_obj(sizeof(Reader), reader_vtbl, reader_done);
    if (!r || !(r->packet = av_packet_alloc()) || !(r->frame = av_frame_alloc()) || !(r->pcm = av_frame_alloc())) {
        if (r) reader_done(&r->obj);
        return E_OUTOFMEMORY;
    }
    /* The bytes are reached first, so that a file or link that can't be reached isn't taken for
       a format that can't be read. */
    int e = avio_open2(&r->io, path, AVIO_FLAG_READ, NULL, NULL);
    if (e >= 0 && (r->fmt = avformat_alloc_context())) {
        r->fmt->pb = r->io;
        r->fmt->flags |= AVFMT_FLAG_CUSTOM_IO;
    }
    HRESULT hr = e == AVERROR(ENOENT) || e == AVERROR_HTTP_NOT_FOUND ? FILE_NOT_FOUND
        : e == AVERROR(EACCES) || e == AVERROR_HTTP_FORBIDDEN ? E_ACCESSDENIED
        : e < 0 ? E_FAIL : !r->fmt ? E_OUTOFMEMORY
        : avformat_open_input(&r->fmt, path, NULL, NULL) < 0 || !windows_reads(r->fmt->iformat->name) ? MF_E_UNSUPPORTED_BYTESTREAM_TYPE
        : avformat_find_stream_info(r->fmt, NULL) < 0 ? MF_E_INVALID_FILE_FORMAT : S_OK;
    if (hr >= 0) {
        r->audio = av_find_best_stream(r->fmt, AVMEDIA_TYPE_AUDIO, -1, -1, NULL, 0);
        AVCodecParameters *par = r->audio >= 0 ? r->fmt->streams[r->audio]->codecpar : NULL;
        /* A stream whose frames were never found to say how they sound isn't audio Windows reads. */
        if (par && (par->sample_rate <= 0 || par->ch_layout.nb_channels <= 0)) hr = MF_E_UNSUPPORTED_BYTESTREAM_TYPE;
        r->selected = r->audio >= 0;
    }
    if (hr < 0) { reader_done(&r->obj); return hr; }
    *out = r;
    return S_OK;
}
