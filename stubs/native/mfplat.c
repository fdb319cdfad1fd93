/* Stand-in for Windows' mfplat.dll (Media Foundation platform): MFStartup, MFCreateMediaType,
   MFCreateMemoryBuffer, MFCreateSample and MFTEnumEx, whose audio decoders (IMFActivate,
   IMFTransform) take MP3, MPEG layer 1/2 and AAC frames and give float or 16-bit PCM, decoding
   with FFmpeg's libavcodec. The vtables keep the slot order of mingw-w64's mfobjects.h and
   mftransform.h; the slots nobody calls answer E_NOTIMPL. */
#include "mf.h"

HRESULT MFStartup(uint32_t version, uint32_t flags) {
    av_log_set_level(AV_LOG_FATAL); /* Windows writes nothing about the files it reads */
    return version == 0x00020070 || version == 0x00010070 ? S_OK : MF_E_BAD_STARTUP_VERSION;
}

/* ---- IMFAttributes, the start of IMFMediaType, IMFSample and IMFActivate ---- */
typedef struct { GUID key; int kind; uint32_t u32; GUID guid; uint8_t *blob; uint32_t size; } Item;
enum { U32, GUIDS, BLOB };
typedef struct { Obj obj; Item *items; int count; } Attrs;

static Item *find(Attrs *a, const GUID *key) {
    for (int i = 0; i < a->count; i++) if (same(&a->items[i].key, key)) return &a->items[i];
    return NULL;
}

static Item *put(Attrs *a, const GUID *key, int kind) {
    Item *it = find(a, key);
    if (!it) {
        Item *grown = realloc(a->items, (a->count + 1) * sizeof(Item));
        if (!grown) return NULL;
        a->items = grown;
        it = &a->items[a->count++];
        memset(it, 0, sizeof *it);
        it->key = *key;
    }
    free(it->blob);
    it->blob = NULL;
    it->kind = kind;
    return it;
}

static HRESULT get_u32(Attrs *a, const GUID *key, uint32_t *v) {
    Item *it = find(a, key);
    if (!it) return MF_E_ATTRIBUTENOTFOUND;
    if (it->kind != U32) return MF_E_INVALIDTYPE;
    *v = it->u32;
    return S_OK;
}

static HRESULT get_guid(Attrs *a, const GUID *key, GUID *v) {
    Item *it = find(a, key);
    if (!it) return MF_E_ATTRIBUTENOTFOUND;
    if (it->kind != GUIDS) return MF_E_INVALIDTYPE;
    *v = it->guid;
    return S_OK;
}

static HRESULT set_u32(Attrs *a, const GUID *key, uint32_t v) {
    Item *it = put(a, key, U32);
    if (!it) return E_OUTOFMEMORY;
    it->u32 = v;
    return S_OK;
}

static HRESULT set_guid(Attrs *a, const GUID *key, const GUID *v) {
    Item *it = put(a, key, GUIDS);
    if (!it) return E_OUTOFMEMORY;
    it->guid = *v;
    return S_OK;
}

static HRESULT set_blob(Attrs *a, const GUID *key, const uint8_t *v, uint32_t size) {
    Item *it = put(a, key, BLOB);
    if (!it || !(it->blob = malloc(size ? size : 1))) return E_OUTOFMEMORY;
    memcpy(it->blob, v, size);
    it->size = size;
    return S_OK;
}

static void attrs_done(Attrs *a) {
    for (int i = 0; i < a->count; i++) free(a->items[i].blob);
    free(a->items);
}

#define ATTRIBUTE_SLOTS [1] = addref, [2] = release, [7] = get_u32, [10] = get_guid, [21] = set_u32, [24] = set_guid, [26] = set_blob

/* ---- IMFMediaType ---- */
static void type_done(Obj *o) { attrs_done((Attrs *)o); free(o); }
static void *type_vtbl[38] = { [0 ... 37] = notimpl, ATTRIBUTE_SLOTS };

HRESULT MFCreateMediaType(void **type) {
    if (!type) return E_POINTER;
    return (*type = new_obj(sizeof(Attrs), type_vtbl, type_done)) ? S_OK : E_OUTOFMEMORY;
}

/* ---- IMFMediaBuffer ---- */
typedef struct { Obj obj; uint8_t *data; uint32_t max, length; } Buffer;

static HRESULT buffer_lock(Buffer *b, uint8_t **data, uint32_t *max, uint32_t *length) {
    if (!data) return E_POINTER;
    *data = b->data;
    if (max) *max = b->max;
    if (length) *length = b->length;
    return S_OK;
}

static HRESULT buffer_unlock(Buffer *b) { return S_OK; }

static HRESULT buffer_set_length(Buffer *b, uint32_t length) {
    if (length > b->max) return E_INVALIDARG;
    b->length = length;
    return S_OK;
}

static void buffer_done(Obj *o) { free(((Buffer *)o)->data); free(o); }
static void *buffer_vtbl[8] = { [0 ... 7] = notimpl, [1] = addref, [2] = release, [3] = buffer_lock, [4] = buffer_unlock, [6] = buffer_set_length };

HRESULT MFCreateMemoryBuffer(uint32_t max, void **buffer) {
    if (!buffer) return E_POINTER;
    Buffer *b = new_obj(sizeof(Buffer), buffer_vtbl, buffer_done);
    if (b && !(b->data = malloc(max ? max : 1))) { free(b); b = NULL; }
    if (b) b->max = max;
    return (*buffer = b) ? S_OK : E_OUTOFMEMORY;
}

/* ---- IMFSample: attributes and a list of buffers ---- */
typedef struct { Attrs attrs; Buffer *buffers[16]; int count; } Sample;

/* A sample's one buffer, or a new one holding all of its buffers' bytes in turn. */
static HRESULT sample_contiguous(Sample *s, Buffer **out) {
    if (!out) return E_POINTER;
    if (s->count == 1) { addref(&s->buffers[0]->obj); *out = s->buffers[0]; return S_OK; }
    uint32_t total = 0;
    for (int i = 0; i < s->count; i++) total += s->buffers[i]->length;
    HRESULT hr = MFCreateMemoryBuffer(total, (void **)out);
    if (hr < 0) return hr;
    for (int i = 0; i < s->count; i++) {
        memcpy((*out)->data + (*out)->length, s->buffers[i]->data, s->buffers[i]->length);
        (*out)->length += s->buffers[i]->length;
    }
    return S_OK;
}

static HRESULT sample_add_buffer(Sample *s, Buffer *b) {
    if (!b) return E_POINTER;
    if (s->count == 16) return E_OUTOFMEMORY;
    addref(&b->obj);
    s->buffers[s->count++] = b;
    return S_OK;
}

static void sample_done(Obj *o) {
    Sample *s = (Sample *)o;
    for (int i = 0; i < s->count; i++) release(&s->buffers[i]->obj);
    attrs_done(&s->attrs);
    free(s);
}

static void *sample_vtbl[47] = { [0 ... 46] = notimpl, ATTRIBUTE_SLOTS, [41] = sample_contiguous, [42] = sample_add_buffer };

HRESULT MFCreateSample(void **sample) {
    if (!sample) return E_POINTER;
    return (*sample = new_obj(sizeof(Sample), sample_vtbl, sample_done)) ? S_OK : E_OUTOFMEMORY;
}

/* ---- IMFTransform: one FFmpeg decoder, one input and one output stream ---- */
typedef struct {
    Obj obj;
    GUID subtype;             /* the compressed format this decoder takes */
    AVCodecContext *ctx;      /* opened by SetInputType */
    int rate, channels;       /* what the output types offered say */
    int out_kind;             /* -1 until SetOutputType: 1 float, 0 16-bit */
    AVFrame *frame, *pcm;     /* the decoded frame, and it as PCM being handed out */
    int has_frame, offset;    /* a frame waits for a new output type; bytes of pcm handed out */
    SwrContext *swr;
} Mft;

static void mft_close(Mft *m) {
    avcodec_free_context(&m->ctx);
    av_frame_unref(m->frame);
    av_frame_unref(m->pcm);
    m->has_frame = m->offset = 0;
    m->out_kind = -1;
}

static HRESULT mft_stream_info(Mft *m, uint32_t stream, uint32_t *info) {
    if (stream) return MF_E_INVALIDSTREAMNUMBER;
    if (!m->ctx) return MF_E_TRANSFORM_TYPE_NOT_SET;
    info[0] = 0x1 | 0x2; /* MFT_OUTPUT_STREAM_WHOLE_SAMPLES | MFT_OUTPUT_STREAM_SINGLE_SAMPLE_PER_BUFFER */
    info[1] = 2048 * m->channels * 4; /* an AAC frame with SBR, as float */
    info[2] = 0;
    return S_OK;
}

static HRESULT mft_available_type(Mft *m, uint32_t stream, uint32_t index, void **type) {
    if (stream) return MF_E_INVALIDSTREAMNUMBER;
    if (!m->ctx) return MF_E_TRANSFORM_TYPE_NOT_SET;
    if (index > 1) return MF_E_NO_MORE_TYPES;
    return (*type = pcm_type(index == 0, m->channels, m->rate)) ? S_OK : E_OUTOFMEMORY;
}

static HRESULT mft_set_input(Mft *m, uint32_t stream, void *type, uint32_t flags) {
    GUID major, sub;
    uint32_t rate = 0, channels = 0;
    if (stream) return MF_E_INVALIDSTREAMNUMBER;
    if (!type || GetGUID(type, &MF_MT_MAJOR_TYPE, &major) < 0 || !same(&major, &MFMediaType_Audio)
        || GetGUID(type, &MF_MT_SUBTYPE, &sub) < 0 || !same(&sub, &m->subtype)
        || GetUINT32(type, &MF_MT_AUDIO_SAMPLES_PER_SECOND, &rate) < 0 || GetUINT32(type, &MF_MT_AUDIO_NUM_CHANNELS, &channels) < 0
        || !rate || !channels || channels > 8) return MF_E_INVALIDMEDIATYPE;
    int is_aac = same(&sub, &MFAudioFormat_AAC);
    Item *data = find((Attrs *)type, &MF_MT_USER_DATA);
    /* AAC takes its AudioSpecificConfig from behind the 12 bytes of HEAACWAVEINFO in the user data. */
    if (is_aac && (!data || data->kind != BLOB || data->size <= 12)) return MF_E_INVALIDMEDIATYPE;
    if (flags & 1) return S_OK; /* MFT_SET_TYPE_TEST_ONLY */
    mft_close(m);
    const AVCodec *codec = avcodec_find_decoder(is_aac ? AV_CODEC_ID_AAC : same(&sub, &MFAudioFormat_MP3) ? AV_CODEC_ID_MP3 : AV_CODEC_ID_MP2);
    if (!codec || !(m->ctx = avcodec_alloc_context3(codec))) return E_OUTOFMEMORY;
    m->ctx->sample_rate = rate;
    av_channel_layout_default(&m->ctx->ch_layout, channels);
    if (is_aac) {
        m->ctx->extradata = av_mallocz(data->size - 12 + AV_INPUT_BUFFER_PADDING_SIZE);
        memcpy(m->ctx->extradata, data->blob + 12, data->size - 12);
        m->ctx->extradata_size = data->size - 12;
    }
    if (avcodec_open2(m->ctx, codec, NULL) < 0) { avcodec_free_context(&m->ctx); return MF_E_INVALIDMEDIATYPE; }
    m->rate = rate;
    m->channels = channels;
    return S_OK;
}

static HRESULT mft_set_output(Mft *m, uint32_t stream, void *type, uint32_t flags) {
    uint32_t rate = 0, channels = 0;
    if (stream) return MF_E_INVALIDSTREAMNUMBER;
    if (!m->ctx) return MF_E_TRANSFORM_TYPE_NOT_SET;
    int kind = type ? pcm_kind(type) : -1;
    if (kind < 0 || GetUINT32(type, &MF_MT_AUDIO_SAMPLES_PER_SECOND, &rate) < 0 || rate != m->rate
        || GetUINT32(type, &MF_MT_AUDIO_NUM_CHANNELS, &channels) < 0 || channels != m->channels) return MF_E_INVALIDMEDIATYPE;
    if (!(flags & 1)) m->out_kind = kind;
    return S_OK;
}

static HRESULT mft_message(Mft *m, uint32_t message, uintptr_t param) {
    if (message == 0 && m->ctx) { /* MFT_MESSAGE_COMMAND_FLUSH */
        avcodec_flush_buffers(m->ctx);
        av_frame_unref(m->pcm);
        m->has_frame = m->offset = 0;
    }
    return S_OK;
}

static HRESULT mft_input(Mft *m, uint32_t stream, Sample *s, uint32_t flags) {
    if (stream) return MF_E_INVALIDSTREAMNUMBER;
    if (!m->ctx || m->out_kind < 0) return MF_E_TRANSFORM_TYPE_NOT_SET;
    if (!s) return E_POINTER;
    if (m->has_frame || m->pcm->nb_samples) return MF_E_NOTACCEPTING;
    Buffer *b;
    HRESULT hr = sample_contiguous(s, &b);
    if (hr < 0) return hr;
    AVPacket *p = av_packet_alloc();
    int r = p ? av_new_packet(p, b->length) : AVERROR(ENOMEM);
    if (r >= 0) {
        memcpy(p->data, b->data, b->length);
        r = avcodec_send_packet(m->ctx, p);
    }
    av_packet_free(&p);
    release(&b->obj);
    return r == AVERROR(EAGAIN) ? MF_E_NOTACCEPTING : r == AVERROR(ENOMEM) ? E_OUTOFMEMORY : r < 0 ? MF_E_INVALID_STREAM_DATA : S_OK;
}

typedef struct { uint32_t id; Sample *sample; uint32_t status; void *events; } OutputBuffer; /* MFT_OUTPUT_DATA_BUFFER */

static HRESULT mft_output(Mft *m, uint32_t flags, uint32_t count, OutputBuffer *out, uint32_t *status) {
    if (!m->ctx || m->out_kind < 0) return MF_E_TRANSFORM_TYPE_NOT_SET;
    if (count != 1 || !out || !status || !out->sample || !out->sample->count) return E_INVALIDARG;
    *status = out->status = 0;
    if (!m->pcm->nb_samples) {
        if (!m->has_frame) {
            int r = avcodec_receive_frame(m->ctx, m->frame);
            if (r == AVERROR(EAGAIN) || r == AVERROR_EOF) return MF_E_TRANSFORM_NEED_MORE_INPUT;
            if (r < 0) return MF_E_INVALID_STREAM_DATA;
            m->has_frame = 1;
        }
        /* A stream that turns out other than its type said (as AAC with SBR) asks for a new output type. */
        if (m->frame->sample_rate != m->rate || m->frame->ch_layout.nb_channels != m->channels) {
            m->rate = m->frame->sample_rate;
            m->channels = m->frame->ch_layout.nb_channels;
            m->out_kind = -1;
            out->status = 0x100; /* MFT_OUTPUT_DATA_BUFFER_FORMAT_CHANGE */
            return MF_E_TRANSFORM_STREAM_CHANGE;
        }
        int r = to_pcm(&m->swr, m->pcm, m->frame, m->out_kind, m->channels, m->rate);
        av_frame_unref(m->frame);
        m->has_frame = 0;
        if (r < 0) return E_FAIL;
        m->offset = 0;
    }
    /* As much of the frame as the buffer holds, in whole sample frames; the rest comes next time. */
    Buffer *b = out->sample->buffers[0];
    int block = m->channels * (m->out_kind ? 4 : 2), total = m->pcm->nb_samples * block;
    int n = FFMIN(total - m->offset, (int)b->max / block * block);
    memcpy(b->data, m->pcm->data[0] + m->offset, n);
    b->length = n;
    if ((m->offset += n) >= total) av_frame_unref(m->pcm);
    return S_OK;
}

static void mft_done(Obj *o) {
    Mft *m = (Mft *)o;
    mft_close(m);
    av_frame_free(&m->frame);
    av_frame_free(&m->pcm);
    swr_free(&m->swr);
    free(m);
}

static void *mft_vtbl[26] = { [0 ... 25] = notimpl, [1] = addref, [2] = release, [7] = mft_stream_info, [14] = mft_available_type,
    [15] = mft_set_input, [16] = mft_set_output, [23] = mft_message, [24] = mft_input, [25] = mft_output };

/* ---- IMFActivate: makes its decoder on ActivateObject ---- */
typedef struct { Attrs attrs; GUID subtype; Mft *mft; } Activate;

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xc0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 } };
static const GUID IID_IMFTransform = { 0xbf94c121, 0x5b05, 0x4e6f, { 0x80, 0x00, 0xba, 0x59, 0x89, 0x61, 0x41, 0x4d } };

static HRESULT activate_object(Activate *a, const GUID *iid, void **out) {
    if (!out) return E_POINTER;
    if (!same(iid, &IID_IMFTransform) && !same(iid, &IID_IUnknown)) return E_NOINTERFACE;
    if (!a->mft) {
        Mft *m = new_obj(sizeof(Mft), mft_vtbl, mft_done);
        if (!m || !(m->frame = av_frame_alloc()) || !(m->pcm = av_frame_alloc())) { if (m) mft_done(&m->obj); return E_OUTOFMEMORY; }
        m->subtype = a->subtype;
        m->out_kind = -1;
        a->mft = m;
    }
    addref(&a->mft->obj);
    *out = a->mft;
    return S_OK;
}

static HRESULT activate_shutdown(Activate *a) {
    if (a->mft) release(&a->mft->obj);
    a->mft = NULL;
    return S_OK;
}

static void activate_done(Obj *o) { activate_shutdown((Activate *)o); attrs_done((Attrs *)o); free(o); }
static void *activate_vtbl[36] = { [0 ... 35] = notimpl, ATTRIBUTE_SLOTS, [33] = activate_object, [34] = activate_shutdown };

typedef struct { GUID major, sub; } TypeInfo; /* MFT_REGISTER_TYPE_INFO */
static const GUID MFT_CATEGORY_AUDIO_DECODER = { 0x9ea73fb4, 0xef7a, 0x4559, { 0x8d, 0x5d, 0x71, 0x9d, 0x8f, 0x04, 0x26, 0xc7 } };

/* The decoders that take the input type (any, when NULL) and give the output type (any, when NULL). */
HRESULT MFTEnumEx(GUID category, uint32_t flags, const TypeInfo *in, const TypeInfo *out, void ***activates, uint32_t *count) {
    static const GUID *const takes[] = { &MFAudioFormat_MP3, &MFAudioFormat_MPEG, &MFAudioFormat_AAC };
    if (!activates || !count) return E_POINTER;
    *activates = malloc(sizeof takes); /* the caller frees the array with CoTaskMemFree */
    *count = 0;
    if (!*activates) return E_OUTOFMEMORY;
    int gives = !out || (same(&out->major, &MFMediaType_Audio) && (same(&out->sub, &MFAudioFormat_Float) || same(&out->sub, &MFAudioFormat_PCM)));
    for (int i = 0; i < 3 && gives && same(&category, &MFT_CATEGORY_AUDIO_DECODER); i++) {
        if (in && (!same(&in->major, &MFMediaType_Audio) || !same(&in->sub, takes[i]))) continue;
        Activate *a = new_obj(sizeof(Activate), activate_vtbl, activate_done);
        if (!a) break;
        a->subtype = *takes[i];
        (*activates)[(*count)++] = a;
    }
    return S_OK;
}
