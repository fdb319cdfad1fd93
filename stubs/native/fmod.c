/* Stand-in for FMOD Core (libfmod.so): the calls the plug-in's Fmod wrapper and the Studio
   stand-in make. The output device is a WAV file (FMOD_OUTPUTTYPE_WAVWRITER's way: the name
   comes in System_Init's extradriverdata, "fmodoutput.wav" without one): a mixer thread pulls
   each playing channel's user stream in real time, applies volume and pause, and writes 48 kHz
   stereo 16-bit PCM, silence when nothing plays. Only user-created float PCM streams play. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

enum { OK = 0, ERR_CHANNEL_ALLOC = 2, ERR_FILE_NOTFOUND = 18, ERR_FORMAT = 19, ERR_INITIALIZED = 27,
       ERR_INVALID_HANDLE = 30, ERR_INVALID_PARAM = 31, ERR_UNINITIALIZED = 67, ERR_UNSUPPORTED = 68 };
enum { RATE = 48000, BLOCK = 1024, CHANNELS = 256, NOSOUND = 2, OPENUSER = 0x400, LOOP_NORMAL = 2, PCMFLOAT = 5 };

typedef int (*ReadFn)(void *sound, void *data, unsigned bytes);
/* FMOD_CREATESOUNDEXINFO as fmod_common.h lays it out; only the first fields are read. */
typedef struct {
    int cbsize; unsigned length, fileoffset; int numchannels, defaultfrequency, format;
    unsigned decodebuffersize; int initialsubsound, numsubsounds; int *inclusionlist; int inclusionlistnum;
    ReadFn pcmreadcallback; void *pcmsetposcallback, *nonblockcallback; const char *dlsname, *encryptionkey;
    int maxpolyphony; void *userdata; int suggestedsoundtype;
    void *fileuseropen, *fileuserclose, *fileuserread, *fileuserseek, *fileuserasyncread, *fileuserasynccancel, *fileuserdata;
    int filebuffersize, channelorder; void *initialsoundgroup; unsigned initialseekposition, initialseekpostype;
    int ignoresetfilesystem; unsigned audioqueuepolicy, minmidigranularity; int nonblockthreadid; void *fsbguid;
} ExInfo;

typedef struct System System;
typedef struct Group { System *sys; char name[64]; struct Group *next; } Group;
typedef struct Sound {
    System *sys; ReadFn read; int channels, loop; unsigned frames, block, pos, bufFrames, bufPos;
    float *buf; struct Sound *next;
} Sound;
typedef struct { System *sys; Sound *sound; unsigned gen; int used, paused, priority; float volume; } Channel;
struct System {
    int output, inited, stop; FILE *wav; pthread_t thread; Group *master, *groups; Sound *sounds;
    unsigned long long written;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Channel chans[CHANNELS];

/* A channel handle is its slot and generation, so a stopped channel's handle goes stale. */
static Channel *chan(void *handle)
{
    uintptr_t h = (uintptr_t)handle; unsigned slot = (unsigned)(h & 0xfff) - 1;
    if (slot >= CHANNELS || !chans[slot].used || chans[slot].gen != (unsigned)(h >> 12)) return NULL;
    return &chans[slot];
}

static void endChannel(Channel *c) { c->used = 0; c->gen++; }

static void header(System *s)
{
    unsigned data = (unsigned)(s->written * 4), v;
    unsigned char h[44];
    memcpy(h, "RIFF", 4); v = 36 + data; memcpy(h + 4, &v, 4); memcpy(h + 8, "WAVEfmt ", 8);
    v = 16; memcpy(h + 16, &v, 4);
    unsigned short fmt = 1, ch = 2, align = 4, bits = 16; unsigned rate = RATE, bps = RATE * 4;
    memcpy(h + 20, &fmt, 2); memcpy(h + 22, &ch, 2); memcpy(h + 24, &rate, 4); memcpy(h + 28, &bps, 4);
    memcpy(h + 32, &align, 2); memcpy(h + 34, &bits, 2); memcpy(h + 36, "data", 4); memcpy(h + 40, &data, 4);
    fseek(s->wav, 0, SEEK_SET); fwrite(h, 1, 44, s->wav); fseek(s->wav, 0, SEEK_END); fflush(s->wav);
}

/* Adds n stereo frames of the sound, scaled by volume, to out; 0 once a sound without loop ended. */
static int pull(Sound *d, float *out, int n, float volume)
{
    while (n > 0) {
        if (d->bufPos == d->bufFrames) {
            if (d->pos >= d->frames) { if (!d->loop) return 0; d->pos = 0; }
            unsigned want = d->frames - d->pos < d->block ? d->frames - d->pos : d->block;
            memset(d->buf, 0, want * d->channels * 4);
            d->read(d, d->buf, want * d->channels * 4);
            d->bufFrames = want; d->bufPos = 0; d->pos += want;
        }
        for (; n > 0 && d->bufPos < d->bufFrames; n--, d->bufPos++, out += 2) {
            float *f = d->buf + d->bufPos * d->channels;
            out[0] += f[0] * volume; out[1] += f[d->channels - 1] * volume;
        }
    }
    return 1;
}

static void *mixer(void *arg)
{
    System *s = arg; float mix[BLOCK * 2]; short pcm[BLOCK * 2]; struct timespec t0, t;
    clock_gettime(CLOCK_MONOTONIC, &t0);
    for (;;) {
        pthread_mutex_lock(&lock);
        if (s->stop) { pthread_mutex_unlock(&lock); return NULL; }
        memset(mix, 0, sizeof mix);
        for (int i = 0; i < CHANNELS; i++) {
            Channel *c = &chans[i];
            if (c->used && c->sys == s && !c->paused && !pull(c->sound, mix, BLOCK, c->volume)) endChannel(c);
        }
        pthread_mutex_unlock(&lock);
        for (int i = 0; i < BLOCK * 2; i++) {
            float v = mix[i] * 32767.0f;
            pcm[i] = (short)(v > 32767 ? 32767 : v < -32768 ? -32768 : v);
        }
        fwrite(pcm, sizeof pcm, 1, s->wav);
        s->written += BLOCK;
        if (s->written % RATE < BLOCK) header(s); else fflush(s->wav);
        /* Sleeps until the wall clock reaches the end of what has been written. */
        double due = (double)s->written / RATE;
        t.tv_sec = t0.tv_sec + (time_t)due; t.tv_nsec = t0.tv_nsec + (long)((due - (time_t)due) * 1e9);
        if (t.tv_nsec >= 1000000000) { t.tv_sec++; t.tv_nsec -= 1000000000; }
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &t, NULL);
    }
}

int FMOD_System_Create(System **system, unsigned headerversion)
{
    (void)headerversion;
    if (!system) return ERR_INVALID_PARAM;
    *system = calloc(1, sizeof(System));
    return OK;
}

int FMOD_System_SetOutput(System *s, int output)
{
    if (!s) return ERR_INVALID_HANDLE;
    if (s->inited) return ERR_INITIALIZED;
    s->output = output;
    return OK;
}

int FMOD_System_CreateChannelGroup(System *s, const char *name, Group **group)
{
    if (!s || !group) return ERR_INVALID_PARAM;
    Group *g = calloc(1, sizeof(Group));
    g->sys = s; snprintf(g->name, sizeof g->name, "%s", name ? name : "");
    pthread_mutex_lock(&lock); g->next = s->groups; s->groups = g; pthread_mutex_unlock(&lock);
    *group = g;
    return OK;
}

int FMOD_System_Init(System *s, int maxchannels, unsigned flags, void *extradriverdata)
{
    (void)maxchannels; (void)flags;
    if (!s) return ERR_INVALID_HANDLE;
    if (s->inited) return ERR_INITIALIZED;
    const char *path = s->output == NOSOUND ? "/dev/null" : extradriverdata ? extradriverdata : "fmodoutput.wav";
    if (!(s->wav = fopen(path, "wb"))) return ERR_FILE_NOTFOUND;
    header(s);
    FMOD_System_CreateChannelGroup(s, "Master", &s->master);
    s->inited = 1;
    pthread_create(&s->thread, NULL, mixer, s);
    return OK;
}

int FMOD_System_GetMasterChannelGroup(System *s, Group **group)
{
    if (!s || !s->inited) return ERR_UNINITIALIZED;
    *group = s->master;
    return OK;
}

int FMOD_System_CreateSound(System *s, const char *name, unsigned mode, ExInfo *info, Sound **sound)
{
    (void)name;
    if (sound) *sound = NULL;
    if (!s || !s->inited) return ERR_UNINITIALIZED;
    if (!sound || !(mode & OPENUSER) || !info || info->cbsize != sizeof(ExInfo) || !info->pcmreadcallback) return ERR_INVALID_PARAM;
    if (info->format != PCMFLOAT || info->numchannels < 1 || info->numchannels > 2) return ERR_FORMAT;
    if (info->defaultfrequency != RATE) return ERR_UNSUPPORTED;
    Sound *d = calloc(1, sizeof(Sound));
    d->sys = s; d->read = info->pcmreadcallback; d->channels = info->numchannels; d->loop = (mode & LOOP_NORMAL) != 0;
    d->frames = info->length / (4 * d->channels);
    d->block = info->decodebuffersize ? info->decodebuffersize : 400 * RATE / 1000;
    d->buf = malloc(d->block * d->channels * 4);
    pthread_mutex_lock(&lock); d->next = s->sounds; s->sounds = d; pthread_mutex_unlock(&lock);
    *sound = d;
    return OK;
}

int FMOD_System_PlaySound(System *s, Sound *d, Group *group, int paused, void **channel)
{
    if (channel) *channel = NULL;
    if (!s || !s->inited) return ERR_UNINITIALIZED;
    if (!d || d->sys != s || (group && group->sys != s)) return ERR_INVALID_PARAM;
    pthread_mutex_lock(&lock);
    int slot = -1;
    for (int i = 0; i < CHANNELS; i++) {
        /* A stream plays on one channel at a time: playing it again starts it over. */
        if (chans[i].used && chans[i].sound == d) endChannel(&chans[i]);
        if (slot < 0 && !chans[i].used) slot = i;
    }
    if (slot < 0) { pthread_mutex_unlock(&lock); return ERR_CHANNEL_ALLOC; }
    d->pos = d->bufPos = d->bufFrames = 0;
    Channel *c = &chans[slot];
    c->sys = s; c->sound = d; c->used = 1; c->paused = paused; c->priority = 128; c->volume = 1;
    if (channel) *channel = (void *)(((uintptr_t)c->gen << 12) | (uintptr_t)(slot + 1));
    pthread_mutex_unlock(&lock);
    return OK;
}

#define CHANNEL_CALL(body) \
    pthread_mutex_lock(&lock); Channel *c = chan(channel); \
    if (c) { body; } \
    pthread_mutex_unlock(&lock); return c ? OK : ERR_INVALID_HANDLE;

int FMOD_Channel_Stop(void *channel) { CHANNEL_CALL(endChannel(c)) }
int FMOD_Channel_SetPaused(void *channel, int paused) { CHANNEL_CALL(c->paused = paused) }
int FMOD_Channel_SetVolume(void *channel, float volume) { CHANNEL_CALL(c->volume = volume) }
int FMOD_Channel_SetPriority(void *channel, int priority)
{
    if (priority < 0 || priority > 256) return ERR_INVALID_PARAM;
    CHANNEL_CALL(c->priority = priority)
}

int FMOD_System_Release(System *s)
{
    if (!s) return ERR_INVALID_HANDLE;
    if (s->inited) {
        pthread_mutex_lock(&lock); s->stop = 1; pthread_mutex_unlock(&lock);
        pthread_join(s->thread, NULL);
        header(s); fclose(s->wav);
    }
    pthread_mutex_lock(&lock);
    for (int i = 0; i < CHANNELS; i++) if (chans[i].used && chans[i].sys == s) endChannel(&chans[i]);
    pthread_mutex_unlock(&lock);
    for (Sound *d = s->sounds, *n; d; d = n) { n = d->next; free(d->buf); free(d); }
    for (Group *g = s->groups, *n; g; g = n) { n = g->next; free(g); }
    free(s);
    return OK;
}
