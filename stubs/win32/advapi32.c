/* Stands in for advapi32.dll on Linux (loaded by .NET as advapi32.dll.so): ConvertSidToStringSidW
   and the Event Tracing for Windows (ETW) calls TraceObserver makes for a real-time session:
   StartTraceW, ControlTraceW (stop), EnableTraceEx2, OpenTraceW, ProcessTrace and CloseTrace.
   There is no ETW here; events are lines a tester appends to the event file
   (QUALARIX_WIN32_EVENTS, see common.h), delivered as EVENT_RECORDs (x64 layout, FILETIME time
   stamps) to the EventRecordCallback on the thread that runs ProcessTrace, and only to sessions
   that enabled the provider:

     dns pid=1234 name=example.org addresses=<ip>,<ip> [status=0] [time=...]
       -> Microsoft-Windows-DNS-Client event 3008: QueryName, QueryType, QueryOptions,
          QueryStatus, QueryResults ("a;b;")
     traffic pid=1234 direction=out bytes=1500 protocol=TCP local=<ip> lport=50000
             remote=<ip> rport=443 [time=...]
       -> Microsoft-Windows-Kernel-Network send/receive events 10/11 (TCP IPv4), 26/27 (TCP
          IPv6), 42/43 (UDP IPv4), 58/59 (UDP IPv6): PID, size, daddr, saddr, dport, sport
          (addresses and ports in network order), then the provider's remaining fields.

   A trace sees only lines appended after OpenTraceW. */
#define _GNU_SOURCE
#include "common.h"

#include <pthread.h>
#include <stddef.h>
#include <unistd.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_BAD_LENGTH 24
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define ERROR_CANCELLED 1223
#define ERROR_NO_SYSTEM_RESOURCES 1450
#define ERROR_WMI_INSTANCE_NOT_FOUND 4201

#define EVENT_TRACE_CONTROL_STOP 1
#define EVENT_CONTROL_CODE_DISABLE_PROVIDER 0
#define EVENT_CONTROL_CODE_ENABLE_PROVIDER 1
#define PROCESS_TRACE_MODE_REAL_TIME 0x100
#define PROCESS_TRACE_MODE_EVENT_RECORD 0x10000000
#define INVALID_PROCESSTRACE_HANDLE UINT64_MAX

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

static const GUID DnsClient = { 0x1C95126E, 0x7EEA, 0x49A9, { 0xA3, 0xFE, 0xA3, 0x78, 0xB0, 0x3D, 0xDB, 0x4D } };
static const GUID KernelNetwork = { 0x7DD42A49, 0x5329, 0x4832, { 0x8D, 0xFD, 0x43, 0xD9, 0x79, 0x15, 0x3A, 0x88 } };

/* --- SIDs ---------------------------------------------------------------------------------- */

/* The text is allocated with malloc; the kernel32 stand-in's LocalFree releases it. */
int32_t ConvertSidToStringSidW(const uint8_t *sid, wchar16 **text)
{
    if (!sid || !text || sid[0] != 1 || sid[1] > 15) {
        set_last_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    uint64_t authority = 0;
    for (int i = 0; i < 6; i++)
        authority = (authority << 8) | sid[2 + i];
    char buffer[256];
    int length = authority >= 0x100000000ULL
        ? snprintf(buffer, sizeof buffer, "S-1-0x%012llX", (unsigned long long)authority)
        : snprintf(buffer, sizeof buffer, "S-1-%llu", (unsigned long long)authority);
    for (int i = 0; i < sid[1]; i++) {
        uint32_t part;
        memcpy(&part, sid + 8 + 4 * i, 4);
        length += snprintf(buffer + length, sizeof buffer - (size_t)length, "-%u", part);
    }
    *text = malloc(((size_t)length + 1) * sizeof(wchar16));
    utf16_from_utf8(buffer, *text, (size_t)length + 1);
    return 1;
}

/* --- ETW structures, as the caller lays them out ------------------------------------------- */

typedef struct {
    uint32_t BufferSize;
    uint32_t ProviderId;
    uint64_t HistoricalContext;
    int64_t TimeStamp;
    GUID Guid;
    uint32_t ClientContext;
    uint32_t Flags;
} WNODE_HEADER;

typedef struct {
    WNODE_HEADER Wnode;
    uint32_t BufferSize, MinimumBuffers, MaximumBuffers, MaximumFileSize, LogFileMode, FlushTimer, EnableFlags;
    int32_t AgeLimit;
    uint32_t NumberOfBuffers, FreeBuffers, EventsLost, BuffersWritten, LogBuffersLost, RealTimeBuffersLost;
    void *LoggerThreadId;
    uint32_t LogFileNameOffset;
    uint32_t LoggerNameOffset;
} EVENT_TRACE_PROPERTIES;

typedef struct {
    uint16_t Id;
    uint8_t Version, Channel, Level, Opcode;
    uint16_t Task;
    uint64_t Keyword;
} EVENT_DESCRIPTOR;

typedef struct {
    uint16_t Size, HeaderType, Flags, EventProperty;
    uint32_t ThreadId, ProcessId;
    int64_t TimeStamp;
    GUID ProviderId;
    EVENT_DESCRIPTOR EventDescriptor;
    uint64_t ProcessorTime;
    GUID ActivityId;
} EVENT_HEADER;

typedef struct {
    EVENT_HEADER EventHeader;
    uint8_t ProcessorNumber, Alignment;
    uint16_t LoggerId;
    uint16_t ExtendedDataCount;
    uint16_t UserDataLength;
    void *ExtendedData;
    void *UserData;
    void *UserContext;
} EVENT_RECORD;

typedef void (*event_record_callback)(EVENT_RECORD *record);

typedef struct {
    wchar16 *LogFileName;
    wchar16 *LoggerName;
    int64_t CurrentTime;
    uint32_t BuffersRead;
    uint32_t ProcessTraceMode;
    uint8_t CurrentEvent[88];   /* EVENT_TRACE */
    uint8_t LogfileHeader[280]; /* TRACE_LOGFILE_HEADER */
    void *BufferCallback;
    uint32_t BufferSize, Filled, EventsLost;
    event_record_callback EventRecordCallback;
    uint32_t IsKernelTrace;
    void *Context;
} EVENT_TRACE_LOGFILEW;

_Static_assert(sizeof(EVENT_TRACE_PROPERTIES) == 120, "EVENT_TRACE_PROPERTIES");
_Static_assert(sizeof(EVENT_HEADER) == 80, "EVENT_HEADER");
_Static_assert(sizeof(EVENT_RECORD) == 112, "EVENT_RECORD");
_Static_assert(offsetof(EVENT_TRACE_LOGFILEW, EventRecordCallback) == 424, "EventRecordCallback");
_Static_assert(sizeof(EVENT_TRACE_LOGFILEW) == 448, "EVENT_TRACE_LOGFILEW");

/* --- Sessions and traces ------------------------------------------------------------------- */

typedef struct {
    int used;
    unsigned generation;
    char name[1024];
    int dns, network;
} session;

typedef struct {
    int used, closed, processing;
    int session;
    unsigned generation;
    event_record_callback callback;
    void *context;
    char path[4096];
    long offset;
} trace;

#define SESSIONS 16
#define TRACES 32
static session sessions[SESSIONS];
static trace traces[TRACES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Session handles are 1..SESSIONS, trace handles 0x100 on; 0 is never handed out. */
static session *session_of(uint64_t handle)
{
    return handle >= 1 && handle <= SESSIONS && sessions[handle - 1].used ? &sessions[handle - 1] : NULL;
}

static session *session_named(const char *name)
{
    for (int i = 0; i < SESSIONS; i++)
        if (sessions[i].used && strcmp(sessions[i].name, name) == 0)
            return &sessions[i];
    return NULL;
}

static trace *trace_of(uint64_t handle)
{
    return handle >= 0x100 && handle < 0x100 + TRACES && traces[handle - 0x100].used ? &traces[handle - 0x100] : NULL;
}

static int trace_live(const trace *value)
{
    const session *owner = &sessions[value->session];
    return owner->used && owner->generation == value->generation;
}

uint32_t StartTraceW(uint64_t *handle, const wchar16 *name, EVENT_TRACE_PROPERTIES *properties)
{
    if (!handle || !name || !properties)
        return ERROR_INVALID_PARAMETER;
    if (properties->Wnode.BufferSize < sizeof *properties)
        return ERROR_BAD_LENGTH;
    char text[1024];
    utf8_from_utf16(name, text, sizeof text);
    pthread_mutex_lock(&lock);
    uint32_t result = 0;
    if (session_named(text)) {
        result = ERROR_ALREADY_EXISTS;
    } else {
        result = ERROR_NO_SYSTEM_RESOURCES;
        for (int i = 0; i < SESSIONS; i++) {
            if (sessions[i].used)
                continue;
            session *value = &sessions[i];
            value->used = 1;
            value->generation++;
            value->dns = value->network = 0;
            snprintf(value->name, sizeof value->name, "%s", text);
            *handle = (uint64_t)i + 1;
            result = 0;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    /* The session's name is copied to LoggerNameOffset, as Windows reports it back. */
    size_t units = 0;
    while (name[units])
        units++;
    if (result == 0 && properties->LoggerNameOffset >= sizeof *properties
        && properties->LoggerNameOffset + (units + 1) * sizeof(wchar16) <= properties->Wnode.BufferSize)
        memcpy((uint8_t *)properties + properties->LoggerNameOffset, name, (units + 1) * sizeof(wchar16));
    return result;
}

/* Stopping ends every trace reading the session: ProcessTrace returns ERROR_SUCCESS. */
uint32_t ControlTraceW(uint64_t handle, const wchar16 *name, EVENT_TRACE_PROPERTIES *properties, uint32_t code)
{
    if (!properties)
        return ERROR_INVALID_PARAMETER;
    if (code != EVENT_TRACE_CONTROL_STOP)
        return ERROR_NOT_SUPPORTED;
    char text[1024] = "";
    utf8_from_utf16(name, text, sizeof text);
    pthread_mutex_lock(&lock);
    session *value = handle ? session_of(handle) : session_named(text);
    if (value)
        value->used = 0;
    pthread_mutex_unlock(&lock);
    return value ? 0 : ERROR_WMI_INSTANCE_NOT_FOUND;
}

uint32_t EnableTraceEx2(uint64_t handle, const GUID *provider, uint32_t code, uint8_t level, uint64_t any,
                        uint64_t all, uint32_t timeout, void *parameters)
{
    (void)level; (void)any; (void)all; (void)timeout; (void)parameters;
    if (!provider || code > EVENT_CONTROL_CODE_ENABLE_PROVIDER)
        return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    session *value = session_of(handle);
    if (value) {
        if (memcmp(provider, &DnsClient, sizeof(GUID)) == 0)
            value->dns = code == EVENT_CONTROL_CODE_ENABLE_PROVIDER;
        if (memcmp(provider, &KernelNetwork, sizeof(GUID)) == 0)
            value->network = code == EVENT_CONTROL_CODE_ENABLE_PROVIDER;
    }
    pthread_mutex_unlock(&lock);
    return value ? 0 : ERROR_INVALID_HANDLE;
}

/* Real-time sessions only, delivered through EventRecordCallback. */
uint64_t OpenTraceW(EVENT_TRACE_LOGFILEW *logfile)
{
    if (!logfile || !logfile->LoggerName || !logfile->EventRecordCallback
        || (logfile->ProcessTraceMode & PROCESS_TRACE_MODE_REAL_TIME) == 0
        || (logfile->ProcessTraceMode & PROCESS_TRACE_MODE_EVENT_RECORD) == 0) {
        set_last_error(ERROR_INVALID_PARAMETER);
        return INVALID_PROCESSTRACE_HANDLE;
    }
    char text[1024];
    utf8_from_utf16(logfile->LoggerName, text, sizeof text);
    pthread_mutex_lock(&lock);
    session *owner = session_named(text);
    uint64_t handle = INVALID_PROCESSTRACE_HANDLE;
    int error = owner ? ERROR_NO_SYSTEM_RESOURCES : ERROR_WMI_INSTANCE_NOT_FOUND;
    for (int i = 0; owner && i < TRACES; i++) {
        if (traces[i].used)
            continue;
        trace *value = &traces[i];
        memset(value, 0, sizeof *value);
        value->used = 1;
        value->session = (int)(owner - sessions);
        value->generation = owner->generation;
        value->callback = logfile->EventRecordCallback;
        value->context = logfile->Context;
        const char *path = events_path();
        snprintf(value->path, sizeof value->path, "%s", path ? path : "");
        value->offset = events_end();
        handle = 0x100 + (uint64_t)i;
        break;
    }
    pthread_mutex_unlock(&lock);
    if (handle == INVALID_PROCESSTRACE_HANDLE)
        set_last_error(error);
    return handle;
}

/* Frees the trace unless ProcessTrace still runs on it; that one frees it on its way out. */
uint32_t CloseTrace(uint64_t handle)
{
    pthread_mutex_lock(&lock);
    trace *value = trace_of(handle);
    if (value) {
        value->closed = 1;
        if (!value->processing)
            value->used = 0;
    }
    pthread_mutex_unlock(&lock);
    return value ? 0 : ERROR_INVALID_HANDLE;
}

/* --- Events -------------------------------------------------------------------------------- */

static void append(uint8_t *data, size_t *length, const void *value, size_t size)
{
    memcpy(data + *length, value, size);
    *length += size;
}

static void append_text(uint8_t *data, size_t *length, const char *text, size_t capacity)
{
    *length += (utf16_from_utf8(text, (wchar16 *)(data + *length), capacity) + 1) * sizeof(wchar16);
}

/* Builds the event a line stands for, when the trace's session enabled its provider. */
static int build(event_line *line, const trace *value, EVENT_RECORD *record, uint8_t *data)
{
    size_t length = 0;
    int dns = strcmp(line->kind, "dns") == 0, traffic = strcmp(line->kind, "traffic") == 0;
    pthread_mutex_lock(&lock);
    const session *owner = &sessions[value->session];
    int wanted = trace_live(value) && ((dns && owner->dns) || (traffic && owner->network));
    pthread_mutex_unlock(&lock);
    if (!wanted)
        return 0;
    const char *pid = line_get(line, "pid");
    memset(record, 0, sizeof *record);
    record->EventHeader.Size = sizeof(EVENT_HEADER);
    record->EventHeader.Flags = 0x0020; /* EVENT_HEADER_FLAG_64_BIT_HEADER */
    record->EventHeader.ProcessId = pid ? (uint32_t)strtoul(pid, NULL, 10) : 0;
    record->EventHeader.TimeStamp = (int64_t)filetime_parse(line_get(line, "time"));
    record->UserContext = value->context;
    if (dns) {
        record->EventHeader.ProviderId = DnsClient;
        record->EventHeader.EventDescriptor.Id = 3008;
        record->EventHeader.EventDescriptor.Level = 4;
        const char *name = line_get(line, "name"), *addresses = line_get(line, "addresses");
        const char *status = line_get(line, "status");
        char results[2048] = "";
        size_t used = 0;
        uint32_t type = 1, query_status = status ? (uint32_t)strtoul(status, NULL, 10) : 0;
        uint64_t options = 0;
        if (addresses && strlen(addresses) < sizeof results / 2) {
            /* "a,b" becomes "a;b;", the provider's QueryResults form. */
            for (const char *p = addresses; *p; p++)
                results[used++] = *p == ',' ? ';' : *p;
            results[used++] = ';';
            results[used] = 0;
            type = strchr(addresses, ':') && !strchr(addresses, '.') ? 28 : 1;
        }
        append_text(data, &length, name ? name : "", 1024);
        append(data, &length, &type, 4);
        append(data, &length, &options, 8);
        append(data, &length, &query_status, 4);
        append_text(data, &length, results, 2048);
    } else {
        record->EventHeader.ProviderId = KernelNetwork;
        int protocol = protocol_parse(line_get(line, "protocol"));
        int inbound = direction_inbound(line_get(line, "direction"));
        uint32_t v4[2] = { 0, 0 };
        uint8_t v6[2][16];
        memset(v6, 0, sizeof v6);
        int local = address_parse(line_get(line, "local"), &v4[0], v6[0]);
        int remote = address_parse(line_get(line, "remote"), &v4[1], v6[1]);
        int version = remote ? remote : local ? local : 4;
        if (protocol != 6 && protocol != 17)
            return 0;
        uint16_t id = (uint16_t)((protocol == 6 ? 10 : 42) + (version == 6 ? 16 : 0) + inbound);
        record->EventHeader.EventDescriptor.Id = id;
        record->EventHeader.EventDescriptor.Level = 4;
        record->EventHeader.EventDescriptor.Opcode = (uint8_t)id;
        const char *bytes = line_get(line, "bytes"), *lport = line_get(line, "lport"), *rport = line_get(line, "rport");
        uint32_t process = record->EventHeader.ProcessId, size = bytes ? (uint32_t)strtoul(bytes, NULL, 10) : 0;
        uint16_t dport = htons((uint16_t)(rport ? atoi(rport) : 0)), sport = htons((uint16_t)(lport ? atoi(lport) : 0));
        uint32_t zero = 0;
        uint64_t connection = 0;
        append(data, &length, &process, 4);
        append(data, &length, &size, 4);
        /* daddr is the remote end and saddr the local one, for sends and receives alike. */
        if (version == 6) {
            append(data, &length, v6[1], 16);
            append(data, &length, v6[0], 16);
        } else {
            uint32_t daddr = htonl(v4[1]), saddr = htonl(v4[0]);
            append(data, &length, &daddr, 4);
            append(data, &length, &saddr, 4);
        }
        append(data, &length, &dport, 2);
        append(data, &length, &sport, 2);
        if (protocol == 6 && !inbound) {
            append(data, &length, &zero, 4); /* startime */
            append(data, &length, &zero, 4); /* endtime */
        }
        append(data, &length, &zero, 4);        /* seqnum */
        append(data, &length, &connection, 8); /* connid */
    }
    record->UserData = data;
    record->UserDataLength = (uint16_t)length;
    return 1;
}

static void deliver(event_line *line, void *context)
{
    trace *value = context;
    EVENT_RECORD record;
    uint8_t data[8192];
    if (!value->closed && build(line, value, &record, data))
        value->callback(&record);
}

/* Runs on the caller's thread until the traces are closed (ERROR_CANCELLED) or their sessions
   stopped (ERROR_SUCCESS). */
uint32_t ProcessTrace(uint64_t *handles, uint32_t count, void *start, void *end)
{
    (void)start; (void)end;
    if (!handles || count == 0 || count > TRACES)
        return ERROR_INVALID_PARAMETER;
    trace *list[TRACES];
    pthread_mutex_lock(&lock);
    for (uint32_t i = 0; i < count; i++) {
        list[i] = trace_of(handles[i]);
        if (!list[i] || list[i]->processing) {
            pthread_mutex_unlock(&lock);
            return ERROR_INVALID_HANDLE;
        }
    }
    for (uint32_t i = 0; i < count; i++)
        list[i]->processing = 1;
    pthread_mutex_unlock(&lock);

    uint32_t result = 0;
    for (;;) {
        int closed = 0, stopped = 0;
        pthread_mutex_lock(&lock);
        for (uint32_t i = 0; i < count; i++) {
            closed |= list[i]->closed;
            stopped |= !trace_live(list[i]);
        }
        pthread_mutex_unlock(&lock);
        if (closed || stopped) {
            result = closed ? ERROR_CANCELLED : 0;
            break;
        }
        for (uint32_t i = 0; i < count; i++)
            events_read(list[i]->path, &list[i]->offset, deliver, list[i]);
        usleep(25000);
    }

    pthread_mutex_lock(&lock);
    for (uint32_t i = 0; i < count; i++) {
        list[i]->processing = 0;
        if (list[i]->closed)
            list[i]->used = 0;
    }
    pthread_mutex_unlock(&lock);
    return result;
}
