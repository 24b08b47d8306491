/* Stands in for fwpuclnt.dll, the Windows Filtering Platform (WFP) management API, on Linux
   (loaded by .NET as fwpuclnt.dll.so): exactly the functions WfpObserver imports. There is no
   filtering engine here; blocked connections are lines a tester appends to the event file
   (QUALARIX_WIN32_EVENTS, see common.h), delivered as classify-drop net events to the subscribed
   callback on a thread of this library, in the x64 layouts of FWPM_NET_EVENT2 and its header:

     block path=/usr/bin/curl protocol=TCP local=<ip> lport=50000 remote=<ip> rport=443
           direction=out filter=70001 [sid=S-1-15-2-...] [time=2025-06-01T12:00:00Z]

   Filters are looked up by id among "filter" lines of the same file, the last line wins:

     filter id=70001 name="Block curl" [description="..."] [action=block|permit] [weight=N]
            [provider=GUID] [layer=GUID] [sublayer=GUID] [key=GUID] */
#define _GNU_SOURCE
#include "common.h"

#include <pthread.h>
#include <stddef.h>
#include <unistd.h>

#define ERROR_INVALID_PARAMETER 87
#define FWP_E_FILTER_NOT_FOUND 0x80320003u
#define FWP_UINT32 3
#define FWP_UINT64 4
#define FWPM_NET_EVENT_TYPE_CLASSIFY_DROP 3

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uint32_t size; uint8_t *data; } FWP_BYTE_BLOB;
typedef struct { uint32_t type; union { uint32_t uint32; uint64_t *uint64; void *pointer; }; } FWP_VALUE0;

typedef struct {
    uint64_t timeStamp; /* FILETIME */
    uint32_t flags;
    uint32_t ipVersion; /* FWP_IP_VERSION: 0 = V4, 1 = V6 */
    uint8_t ipProtocol;
    union { uint32_t v4; uint8_t v6[16]; } localAddr; /* V4 in host order */
    union { uint32_t v4; uint8_t v6[16]; } remoteAddr;
    uint16_t localPort;
    uint16_t remotePort;
    uint32_t scopeId;
    FWP_BYTE_BLOB appId; /* UTF-16 path with its NUL, size in bytes */
    void *userId;
    uint32_t addressFamily;
    void *packageSid;
} FWPM_NET_EVENT_HEADER2;

typedef struct {
    uint64_t filterId;
    uint16_t layerId;
    uint32_t reauthReason;
    uint32_t originalProfile;
    uint32_t currentProfile;
    uint32_t msFwpDirection;
    int32_t isLoopback;
} FWPM_NET_EVENT_CLASSIFY_DROP2;

typedef struct {
    FWPM_NET_EVENT_HEADER2 header;
    uint32_t type;
    FWPM_NET_EVENT_CLASSIFY_DROP2 *classifyDrop;
} FWPM_NET_EVENT2;

typedef struct {
    GUID filterKey;
    struct { wchar16 *name; wchar16 *description; } displayData;
    uint32_t flags;
    GUID *providerKey;
    FWP_BYTE_BLOB providerData;
    GUID layerKey;
    GUID subLayerKey;
    FWP_VALUE0 weight;
    uint32_t numFilterConditions;
    void *filterCondition;
    struct { uint32_t type; GUID filterType; } action;
    union { uint64_t rawContext; GUID providerContextKey; };
    GUID *reserved;
    uint64_t filterId;
    FWP_VALUE0 effectiveWeight;
} FWPM_FILTER0;

/* The offsets WfpObserver's structs read on x64. */
_Static_assert(offsetof(FWPM_NET_EVENT_HEADER2, localAddr) == 20, "header local address");
_Static_assert(offsetof(FWPM_NET_EVENT_HEADER2, appId) == 64, "header app id");
_Static_assert(offsetof(FWPM_NET_EVENT_HEADER2, packageSid) == 96, "header package SID");
_Static_assert(offsetof(FWPM_NET_EVENT2, classifyDrop) == 112, "net event data");
_Static_assert(offsetof(FWPM_NET_EVENT_CLASSIFY_DROP2, msFwpDirection) == 24, "classify direction");
_Static_assert(offsetof(FWPM_FILTER0, action) == 128, "filter action");
_Static_assert(offsetof(FWPM_FILTER0, filterId) == 176, "filter id");
_Static_assert(sizeof(FWPM_FILTER0) == 200, "filter size");

typedef void (*net_event_callback)(void *context, const FWPM_NET_EVENT2 *event);

typedef struct {
    pthread_t thread;
    volatile int stop;
    net_event_callback callback;
    void *context;
    char path[4096];
    long offset;
} subscription;

typedef struct { int open; } engine;

uint32_t FwpmEngineOpen0(const wchar16 *server, uint32_t authentication, void *identity, void *session, void **handle)
{
    (void)server; (void)authentication; (void)identity; (void)session;
    if (!handle)
        return ERROR_INVALID_PARAMETER;
    engine *value = calloc(1, sizeof *value);
    value->open = 1;
    *handle = value;
    return 0;
}

uint32_t FwpmEngineClose0(void *handle)
{
    if (!handle)
        return ERROR_INVALID_PARAMETER;
    free(handle);
    return 0;
}

void FwpmFreeMemory0(void **memory)
{
    if (memory) {
        free(*memory);
        *memory = NULL;
    }
}

/* Net-event collection (option 0) is always on here. */
uint32_t FwpmEngineGetOption0(void *handle, uint32_t option, FWP_VALUE0 **value)
{
    if (!handle || !value || option != 0)
        return ERROR_INVALID_PARAMETER;
    *value = calloc(1, sizeof **value);
    (*value)->type = FWP_UINT32;
    (*value)->uint32 = 1;
    return 0;
}

/* Binary SID from "S-1-<authority>-<sub>-...", as WFP hands packageSid. */
static void *sid_parse(const char *text)
{
    if (!text || strncmp(text, "S-1-", 4) != 0)
        return NULL;
    uint8_t *sid = calloc(1, 8 + 15 * 4);
    char *end;
    uint64_t authority = strtoull(text + 4, &end, 10);
    sid[0] = 1;
    for (int i = 0; i < 6; i++)
        sid[2 + i] = (uint8_t)(authority >> (8 * (5 - i)));
    int count = 0;
    while (*end == '-' && count < 15) {
        uint32_t part = (uint32_t)strtoul(end + 1, &end, 10);
        memcpy(sid + 8 + 4 * count++, &part, 4);
    }
    sid[1] = (uint8_t)count;
    return sid;
}

static void deliver(event_line *line, void *context)
{
    subscription *owner = context;
    if (strcmp(line->kind, "block") != 0)
        return;
    FWPM_NET_EVENT_HEADER2 header;
    FWPM_NET_EVENT_CLASSIFY_DROP2 drop;
    memset(&header, 0, sizeof header);
    memset(&drop, 0, sizeof drop);
    header.timeStamp = filetime_parse(line_get(line, "time"));
    int protocol = protocol_parse(line_get(line, "protocol"));
    if (protocol >= 0) {
        header.ipProtocol = (uint8_t)protocol;
        header.flags |= 0x1;
    }
    int local = address_parse(line_get(line, "local"), &header.localAddr.v4, header.localAddr.v6);
    int remote = address_parse(line_get(line, "remote"), &header.remoteAddr.v4, header.remoteAddr.v6);
    int version = remote ? remote : local;
    if (local && local == version)
        header.flags |= 0x2;
    if (remote)
        header.flags |= 0x4;
    if (version) {
        header.ipVersion = version == 6;
        header.addressFamily = version == 6;
        header.flags |= 0x100;
    }
    const char *port = line_get(line, "lport");
    if (port) {
        header.localPort = (uint16_t)atoi(port);
        header.flags |= 0x8;
    }
    port = line_get(line, "rport");
    if (port) {
        header.remotePort = (uint16_t)atoi(port);
        header.flags |= 0x10;
    }
    wchar16 app[4096];
    const char *path = line_get(line, "path");
    if (path) {
        header.appId.size = (uint32_t)((utf16_from_utf8(path, app, sizeof app / sizeof app[0]) + 1) * sizeof(wchar16));
        header.appId.data = (uint8_t *)app;
        header.flags |= 0x20;
    }
    header.packageSid = sid_parse(line_get(line, "sid"));
    if (header.packageSid)
        header.flags |= 0x400;

    /* Outbound drops come from the ALE connect layers (48 V4, 50 V6), inbound ones from the ALE
       receive/accept layers (44, 46); msFwpDirection is FWP_DIRECTION_OUT 0x3901 or IN 0x3900. */
    int inbound = direction_inbound(line_get(line, "direction"));
    drop.layerId = (uint16_t)((inbound ? 44 : 48) + (version == 6 ? 2 : 0));
    drop.msFwpDirection = inbound ? 0x3900 : 0x3901;
    const char *filter = line_get(line, "filter");
    drop.filterId = filter ? strtoull(filter, NULL, 10) : 0;
    drop.isLoopback = version == 4 ? (header.remoteAddr.v4 >> 24) == 127
                                   : version == 6 && memcmp(header.remoteAddr.v6, in6addr_loopback.s6_addr, 16) == 0;

    FWPM_NET_EVENT2 event = { header, FWPM_NET_EVENT_TYPE_CLASSIFY_DROP, &drop };
    owner->callback(owner->context, &event);
    free(header.packageSid);
}

static void *watch(void *context)
{
    subscription *owner = context;
    while (!owner->stop) {
        events_read(owner->path, &owner->offset, deliver, owner);
        usleep(25000);
    }
    return NULL;
}

/* Only lines appended after the subscription are events, as a live subscription sees. */
uint32_t FwpmNetEventSubscribe1(void *handle, const void *request, net_event_callback callback, void *context, void **events)
{
    (void)request;
    if (!handle || !callback || !events)
        return ERROR_INVALID_PARAMETER;
    subscription *owner = calloc(1, sizeof *owner);
    owner->callback = callback;
    owner->context = context;
    const char *path = events_path();
    if (path)
        snprintf(owner->path, sizeof owner->path, "%s", path);
    owner->offset = events_end();
    if (pthread_create(&owner->thread, NULL, watch, owner) != 0) {
        free(owner);
        return ERROR_INVALID_PARAMETER;
    }
    *events = owner;
    return 0;
}

/* Returns once no callback is running any more, as on Windows. */
uint32_t FwpmNetEventUnsubscribe0(void *handle, void *events)
{
    subscription *owner = events;
    if (!handle || !owner)
        return ERROR_INVALID_PARAMETER;
    owner->stop = 1;
    if (pthread_equal(owner->thread, pthread_self()))
        pthread_detach(owner->thread);
    else
        pthread_join(owner->thread, NULL);
    free(owner);
    return 0;
}

typedef struct {
    uint64_t id;
    int found;
    char name[512], description[1024];
    uint32_t action;
    uint64_t weight;
    int has_provider;
    GUID provider, layer, sublayer, key;
} filter_line;

static void guid_parse(const char *text, GUID *guid)
{
    unsigned int d[11];
    if (!text)
        return;
    if (*text == '{')
        text++;
    if (sscanf(text, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d[0], &d[1], &d[2], &d[3], &d[4], &d[5], &d[6],
               &d[7], &d[8], &d[9], &d[10]) != 11)
        return;
    guid->Data1 = d[0];
    guid->Data2 = (uint16_t)d[1];
    guid->Data3 = (uint16_t)d[2];
    for (int i = 0; i < 8; i++)
        guid->Data4[i] = (uint8_t)d[3 + i];
}

static void match(event_line *line, void *context)
{
    filter_line *filter = context;
    const char *id = line_get(line, "id");
    if (strcmp(line->kind, "filter") != 0 || !id || strtoull(id, NULL, 10) != filter->id)
        return;
    uint64_t wanted = filter->id;
    memset(filter, 0, sizeof *filter);
    filter->id = wanted;
    filter->found = 1;
    const char *text = line_get(line, "name");
    snprintf(filter->name, sizeof filter->name, "%s", text ? text : "");
    text = line_get(line, "description");
    snprintf(filter->description, sizeof filter->description, "%s", text ? text : "");
    /* FWP_ACTION_BLOCK 0x1001, FWP_ACTION_PERMIT 0x1002 */
    text = line_get(line, "action");
    filter->action = text && strcasecmp(text, "permit") == 0 ? 0x1002 : 0x1001;
    text = line_get(line, "weight");
    filter->weight = text ? strtoull(text, NULL, 10) : 0;
    text = line_get(line, "provider");
    filter->has_provider = text != NULL;
    guid_parse(text, &filter->provider);
    guid_parse(line_get(line, "layer"), &filter->layer);
    guid_parse(line_get(line, "sublayer"), &filter->sublayer);
    guid_parse(line_get(line, "key"), &filter->key);
}

/* One allocation holds the filter and everything it points to, so FwpmFreeMemory0 frees it. */
uint32_t FwpmFilterGetById0(void *handle, uint64_t id, FWPM_FILTER0 **result)
{
    if (!handle || !result)
        return ERROR_INVALID_PARAMETER;
    static filter_line empty;
    filter_line found = empty;
    found.id = id;
    long offset = 0;
    events_read(events_path(), &offset, match, &found);
    if (!found.found)
        return FWP_E_FILTER_NOT_FOUND;

    size_t name = strlen(found.name) + 1, description = strlen(found.description) + 1;
    size_t size = sizeof(FWPM_FILTER0) + 2 * sizeof(uint64_t) + sizeof(GUID) + 2 * (name + description);
    uint8_t *block = calloc(1, size);
    FWPM_FILTER0 *filter = (FWPM_FILTER0 *)block;
    uint64_t *weights = (uint64_t *)(block + sizeof(FWPM_FILTER0));
    GUID *provider = (GUID *)(weights + 2);
    wchar16 *text = (wchar16 *)(provider + 1);
    filter->filterKey = found.key;
    filter->displayData.name = text;
    text += utf16_from_utf8(found.name, text, name) + 1;
    filter->displayData.description = text;
    utf16_from_utf8(found.description, text, description);
    if (found.has_provider) {
        *provider = found.provider;
        filter->providerKey = provider;
    }
    filter->layerKey = found.layer;
    filter->subLayerKey = found.sublayer;
    weights[0] = weights[1] = found.weight;
    filter->weight.type = FWP_UINT64;
    filter->weight.uint64 = &weights[0];
    filter->action.type = found.action;
    filter->filterId = id;
    filter->effectiveWeight.type = FWP_UINT64;
    filter->effectiveWeight.uint64 = &weights[1];
    *result = filter;
    return 0;
}
