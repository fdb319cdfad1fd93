/* Stand-in for FMOD Studio (libfmodstudio.so): a Studio system over a core system of the FMOD
   stand-in, and buses by path ("bus:/BGM"), as if a loaded bank defined every bus asked for. A
   bus's channel group is a core channel group; it exists once the bus is locked (made at once,
   as after the next update). */
#include <stdlib.h>
#include <string.h>

enum { OK = 0, ERR_INVALID_HANDLE = 30, ERR_INVALID_PARAM = 31, ERR_EVENT_NOTFOUND = 74,
       ERR_STUDIO_UNINITIALIZED = 75, ERR_STUDIO_NOT_LOADED = 76 };

int FMOD_System_Create(void **system, unsigned headerversion);
int FMOD_System_Init(void *system, int maxchannels, unsigned flags, void *extradriverdata);
int FMOD_System_CreateChannelGroup(void *system, const char *name, void **group);
int FMOD_System_Release(void *system);

typedef struct Studio Studio;
typedef struct Bus { Studio *studio; char path[128]; void *group; struct Bus *next; } Bus;
struct Studio { void *core; int inited; Bus *buses; };

int FMOD_Studio_System_Create(Studio **system, unsigned headerversion)
{
    if (!system) return ERR_INVALID_PARAM;
    Studio *s = calloc(1, sizeof(Studio));
    int r = FMOD_System_Create(&s->core, headerversion);
    if (r) { free(s); s = NULL; }
    *system = s;
    return r;
}

int FMOD_Studio_System_GetCoreSystem(Studio *s, void **core)
{
    if (!s || !core) return ERR_INVALID_HANDLE;
    *core = s->core;
    return OK;
}

int FMOD_Studio_System_Initialize(Studio *s, int maxchannels, unsigned studioflags, unsigned flags, void *extradriverdata)
{
    (void)studioflags;
    if (!s) return ERR_INVALID_HANDLE;
    int r = FMOD_System_Init(s->core, maxchannels, flags, extradriverdata);
    s->inited = r == OK;
    return r;
}

int FMOD_Studio_System_GetBus(Studio *s, const char *path, Bus **bus)
{
    if (bus) *bus = NULL;
    if (!s) return ERR_INVALID_HANDLE;
    if (!s->inited) return ERR_STUDIO_UNINITIALIZED;
    if (!path || !bus || strlen(path) >= sizeof ((Bus *)0)->path) return ERR_INVALID_PARAM;
    if (strncmp(path, "bus:/", 5)) return ERR_EVENT_NOTFOUND;
    Bus *b = s->buses;
    while (b && strcmp(b->path, path)) b = b->next;
    if (!b) {
        b = calloc(1, sizeof(Bus));
        b->studio = s; strcpy(b->path, path); b->next = s->buses; s->buses = b;
    }
    *bus = b;
    return OK;
}

int FMOD_Studio_Bus_LockChannelGroup(Bus *b)
{
    if (!b) return ERR_INVALID_HANDLE;
    return b->group ? OK : FMOD_System_CreateChannelGroup(b->studio->core, b->path + 5, &b->group);
}

int FMOD_Studio_Bus_GetChannelGroup(Bus *b, void **group)
{
    if (!b || !group) return ERR_INVALID_HANDLE;
    *group = b->group;
    return b->group ? OK : ERR_STUDIO_NOT_LOADED;
}

int FMOD_Studio_System_Release(Studio *s)
{
    if (!s) return ERR_INVALID_HANDLE;
    for (Bus *b = s->buses, *n; b; b = n) { n = b->next; free(b); }
    FMOD_System_Release(s->core);
    free(s);
    return OK;
}
