/* Shared by the stand-ins for Windows Media Foundation (mfplat.c, mfreadwrite.c): the Windows
   types, GUIDs and HRESULTs of mfobjects.h, mfapi.h and mferror.h that they use, COM objects as
   C structs whose first member is the vtable, and turning FFmpeg's frames into interleaved PCM. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <libavcodec/avcodec.h>
#include <libswresample/swresample.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_ACCESSDENIED ((HRESULT)0x80070005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define FILE_NOT_FOUND ((HRESULT)0x80070002) /* HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND) */
#define MF_E_INVALIDREQUEST ((HRESULT)0xC00D36B2)
#define MF_E_INVALIDSTREAMNUMBER ((HRESULT)0xC00D36B3)
#define MF_E_INVALIDMEDIATYPE ((HRESULT)0xC00D36B4)
#define MF_E_NOTACCEPTING ((HRESULT)0xC00D36B5)
#define MF_E_NO_MORE_TYPES ((HRESULT)0xC00D36B9)
#define MF_E_INVALIDTYPE ((HRESULT)0xC00D36BD)
#define MF_E_INVALID_FILE_FORMAT ((HRESULT)0xC00D36BE)
#define MF_E_UNSUPPORTED_BYTESTREAM_TYPE ((HRESULT)0xC00D36C4)
#define MF_E_INVALID_STREAM_DATA ((HRESULT)0xC00D36CB)
#define MF_E_ATTRIBUTENOTFOUND ((HRESULT)0xC00D36E6)
#define MF_E_BAD_STARTUP_VERSION ((HRESULT)0xC00D36E3)
#define MF_E_TOPO_CODEC_NOT_FOUND ((HRESULT)0xC00D5212)
#define MF_E_TRANSFORM_TYPE_NOT_SET ((HRESULT)0xC00D6D60)
#define MF_E_TRANSFORM_STREAM_CHANGE ((HRESULT)0xC00D6D61)
#define MF_E_TRANSFORM_NEED_MORE_INPUT ((HRESULT)0xC00D6D72)

#define WAVE_GUID(tag) { tag, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71 } }
static const GUID MFMediaType_Audio = WAVE_GUID(0x73647561);
static const GUID MFAudioFormat_PCM = WAVE_GUID(0x0001), MFAudioFormat_Float = WAVE_GUID(0x0003);
static const GUID MFAudioFormat_MPEG = WAVE_GUID(0x0050), MFAudioFormat_MP3 = WAVE_GUID(0x0055), MFAudioFormat_AAC = WAVE_GUID(0x1610);
static const GUID MF_MT_MAJOR_TYPE = { 0x48eba18e, 0xf8c9, 0x4687, { 0xbf, 0x11, 0x0a, 0x74, 0xc9, 0xf9, 0x6a, 0x8f } };
static const GUID MF_MT_SUBTYPE = { 0xf7e34c9a, 0x42e8, 0x4714, { 0xb7, 0x4b, 0xcb, 0x29, 0xd7, 0x2c, 0x35, 0xe5 } };
static const GUID MF_MT_AUDIO_NUM_CHANNELS = { 0x37e48bf5, 0x645e, 0x4c5b, { 0x89, 0xde, 0xad, 0xa9, 0xe2, 0x9b, 0x69, 0x6a } };
static const GUID MF_MT_AUDIO_SAMPLES_PER_SECOND = { 0x5faeeae7, 0x0290, 0x4c31, { 0x9e, 0x8a, 0xc5, 0x34, 0xf6, 0x8d, 0x9d, 0xba } };
static const GUID MF_MT_AUDIO_BITS_PER_SAMPLE = { 0xf2deb57f, 0x40fa, 0x4764, { 0xaa, 0x33, 0xed, 0x4f, 0x2d, 0x1f, 0xf6, 0x69 } };
static const GUID MF_MT_AUDIO_BLOCK_ALIGNMENT = { 0x322de230, 0x9eeb, 0x43bd, { 0xab, 0x7a, 0xff, 0x41, 0x22, 0x51, 0x54, 0x1d } };
static const GUID MF_MT_AUDIO_AVG_BYTES_PER_SECOND = { 0x1aab75c8, 0xcfef, 0x451c, { 0xab, 0x95, 0xac, 0x03, 0x4b, 0x8e, 0x17, 0x31 } };
static const GUID MF_MT_USER_DATA = { 0xb6bc765f, 0x4c3b, 0x40a4, { 0xbd, 0x51, 0x25, 0x35, 0xb6, 0x6f, 0xe0, 0x9d } };

static inline int same(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

/* A COM object: the vtable, the reference count, and what frees it. */
typedef struct Obj { void **vtbl; long refs; void (*done)(struct Obj *); } Obj;
static inline HRESULT notimpl(void) { return E_NOTIMPL; }
static inline uint32_t addref(Obj *o) { return __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }
static inline uint32_t release(Obj *o) {
    long n = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (n == 0) o->done(o);
    return n;
}
static inline void *new_obj(size_t size, void **vtbl, void (*done)(Obj *)) {
    Obj *o = calloc(1, size);
    if (o) { o->vtbl = vtbl; o->refs = 1; o->done = done; }
    return o;
}

/* Calls through the slots of the vtables (mfobjects.h): IUnknown, IMFAttributes, IMFMediaBuffer, IMFSample. */
#define SLOT(o, n, type) ((type)(*(void ***)(o))[n])
#define Release(o) SLOT(o, 2, uint32_t (*)(void *))(o)
#define GetUINT32(o, k, v) SLOT(o, 7, HRESULT (*)(void *, const GUID *, uint32_t *))(o, k, v)
#define GetGUID(o, k, v) SLOT(o, 10, HRESULT (*)(void *, const GUID *, GUID *))(o, k, v)
#define SetUINT32(o, k, v) SLOT(o, 21, HRESULT (*)(void *, const GUID *, uint32_t))(o, k, v)
#define SetGUID(o, k, v) SLOT(o, 24, HRESULT (*)(void *, const GUID *, const GUID *))(o, k, v)
#define Lock(o, d, m, c) SLOT(o, 3, HRESULT (*)(void *, uint8_t **, uint32_t *, uint32_t *))(o, d, m, c)
#define Unlock(o) SLOT(o, 4, HRESULT (*)(void *))(o)
#define SetCurrentLength(o, n) SLOT(o, 6, HRESULT (*)(void *, uint32_t))(o, n)
#define AddBuffer(o, b) SLOT(o, 42, HRESULT (*)(void *, void *))(o, b)

HRESULT MFCreateMediaType(void **type);
HRESULT MFCreateMemoryBuffer(uint32_t max, void **buffer);
HRESULT MFCreateSample(void **sample);

/* An uncompressed audio type: float (32 bits) or integer PCM (16 bits). */
static inline void *pcm_type(int is_float, int channels, int rate) {
    void *t;
    if (MFCreateMediaType(&t) < 0) return NULL;
    uint32_t bytes = is_float ? 4 : 2;
    SetGUID(t, &MF_MT_MAJOR_TYPE, &MFMediaType_Audio);
    SetGUID(t, &MF_MT_SUBTYPE, is_float ? &MFAudioFormat_Float : &MFAudioFormat_PCM);
    SetUINT32(t, &MF_MT_AUDIO_NUM_CHANNELS, channels);
    SetUINT32(t, &MF_MT_AUDIO_SAMPLES_PER_SECOND, rate);
    SetUINT32(t, &MF_MT_AUDIO_BITS_PER_SAMPLE, bytes * 8);
    SetUINT32(t, &MF_MT_AUDIO_BLOCK_ALIGNMENT, bytes * channels);
    SetUINT32(t, &MF_MT_AUDIO_AVG_BYTES_PER_SECOND, bytes * channels * rate);
    return t;
}

/* Which of the two PCM types a type asks for: 1 float, 0 16-bit, -1 neither. */
static inline int pcm_kind(void *type) {
    GUID major, sub;
    uint32_t bits = 0;
    if (GetGUID(type, &MF_MT_MAJOR_TYPE, &major) < 0 || !same(&major, &MFMediaType_Audio) || GetGUID(type, &MF_MT_SUBTYPE, &sub) < 0) return -1;
    GetUINT32(type, &MF_MT_AUDIO_BITS_PER_SAMPLE, &bits);
    return same(&sub, &MFAudioFormat_Float) && bits == 32 ? 1 : same(&sub, &MFAudioFormat_PCM) && bits == 16 ? 0 : -1;
}

/* A decoded frame (or, with f NULL, what the converter still holds) as interleaved float or
   16-bit PCM at a rate and channel count, in out. */
static inline int to_pcm(SwrContext **swr, AVFrame *out, const AVFrame *f, int is_float, int channels, int rate) {
    av_frame_unref(out);
    out->format = is_float ? AV_SAMPLE_FMT_FLT : AV_SAMPLE_FMT_S16;
    out->sample_rate = rate;
    av_channel_layout_default(&out->ch_layout, channels);
    if (!*swr && !(*swr = swr_alloc())) return AVERROR(ENOMEM);
    if (!f && !swr_is_initialized(*swr)) return 0;
    int r = swr_convert_frame(*swr, out, f);
    if (r == AVERROR_INPUT_CHANGED || r == AVERROR_OUTPUT_CHANGED) {
        swr_close(*swr); /* set up again for the new input */
        r = swr_convert_frame(*swr, out, f);
    }
    return r;
}
