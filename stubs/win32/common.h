/* Shared by the Windows stand-ins in this folder (not a Windows header): UTF-16 text as .NET
   marshals it, FILETIME, error codes through errno (what .NET reads after a SetLastError call on
   Linux), and the tester's event file. The file is named by QUALARIX_WIN32_EVENTS; each line is
   a kind word and key=value fields separated by spaces, a value in double quotes may hold spaces.
   Lines are read once they end with a newline; '#' lines and blank lines are skipped. */
#ifndef QUALARIX_WIN32_COMMON_H
#define QUALARIX_WIN32_COMMON_H

#include <arpa/inet.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <time.h>

typedef uint16_t wchar16;

#define FILETIME_UNIX_EPOCH 116444736000000000ULL

/* Windows error codes go where GetLastError would find them: .NET on Linux reads errno. */
static inline void set_last_error(int code) { errno = code; }

static inline uint64_t filetime_now(void)
{
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    return FILETIME_UNIX_EPOCH + (uint64_t)now.tv_sec * 10000000ULL + (uint64_t)now.tv_nsec / 100;
}

/* "2025-06-01T12:00:00Z" or with fractional seconds, always UTC; anything else is now. */
static inline uint64_t filetime_parse(const char *text)
{
    struct tm parts = {0};
    double seconds = 0;
    if (!text || sscanf(text, "%d-%d-%dT%d:%d:%lf", &parts.tm_year, &parts.tm_mon, &parts.tm_mday,
                        &parts.tm_hour, &parts.tm_min, &seconds) != 6)
        return filetime_now();
    parts.tm_year -= 1900;
    parts.tm_mon -= 1;
    parts.tm_sec = 0;
    time_t whole = timegm(&parts);
    return FILETIME_UNIX_EPOCH + (uint64_t)whole * 10000000ULL + (uint64_t)(seconds * 10000000.0);
}

/* UTF-8 to NUL-terminated UTF-16; returns the count of UTF-16 units written, without the NUL.
   out has room for capacity units including the NUL; longer text is cut. */
static inline size_t utf16_from_utf8(const char *text, wchar16 *out, size_t capacity)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)text;
    while (*p && n + 1 < capacity) {
        uint32_t c;
        int extra;
        if (*p < 0x80) { c = *p; extra = 0; }
        else if ((*p & 0xE0) == 0xC0) { c = *p & 0x1F; extra = 1; }
        else if ((*p & 0xF0) == 0xE0) { c = *p & 0x0F; extra = 2; }
        else { c = *p & 0x07; extra = 3; }
        p++;
        for (; extra > 0 && (*p & 0xC0) == 0x80; extra--, p++)
            c = (c << 6) | (*p & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 >= capacity)
                break;
            c -= 0x10000;
            out[n++] = (wchar16)(0xD800 + (c >> 10));
            out[n++] = (wchar16)(0xDC00 + (c & 0x3FF));
        } else {
            out[n++] = (wchar16)c;
        }
    }
    out[n] = 0;
    return n;
}

/* UTF-16 (NUL-terminated) to UTF-8 for names handed in by the caller. */
static inline void utf8_from_utf16(const wchar16 *text, char *out, size_t capacity)
{
    size_t n = 0;
    for (; text && *text && n + 4 < capacity; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* One parsed line of the event file. The fields point into the line's own buffer. */
#define LINE_FIELDS 32
typedef struct {
    const char *kind;
    int count;
    const char *keys[LINE_FIELDS];
    const char *values[LINE_FIELDS];
} event_line;

static inline const char *line_get(const event_line *line, const char *key)
{
    for (int i = 0; i < line->count; i++)
        if (strcmp(line->keys[i], key) == 0)
            return line->values[i];
    return NULL;
}

/* Splits text (modified in place) into kind and fields; returns 0 for blank and comment lines. */
static inline int line_parse(char *text, event_line *line)
{
    line->kind = NULL;
    line->count = 0;
    char *p = text;
    while (*p) {
        while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n')
            *p++ = 0;
        if (!*p)
            break;
        if (!line->kind) {
            if (*p == '#')
                return 0;
            line->kind = p;
            while (*p && *p != ' ' && *p != '\t' && *p != '\r' && *p != '\n')
                p++;
            continue;
        }
        char *key = p;
        while (*p && *p != '=' && *p != ' ' && *p != '\t')
            p++;
        if (*p != '=') {
            while (*p && *p != ' ' && *p != '\t')
                p++;
            continue;
        }
        *p++ = 0;
        char *value = p;
        if (*p == '"') {
            value = ++p;
            while (*p && *p != '"')
                p++;
        } else {
            while (*p && *p != ' ' && *p != '\t' && *p != '\r' && *p != '\n')
                p++;
        }
        if (*p)
            *p++ = 0;
        if (line->count < LINE_FIELDS) {
            line->keys[line->count] = key;
            line->values[line->count] = value;
            line->count++;
        }
    }
    return line->kind != NULL;
}

static inline const char *events_path(void)
{
    const char *path = getenv("QUALARIX_WIN32_EVENTS");
    return path && *path ? path : NULL;
}

/* Where a new reader starts: the current end, so only lines appended afterwards are events. */
static inline long events_end(void)
{
    struct stat info;
    const char *path = events_path();
    return path && stat(path, &info) == 0 ? (long)info.st_size : 0;
}

typedef void (*line_handler)(event_line *line, void *context);

/* Hands every complete line from *offset on to handle and moves *offset past them. A file that
   shrank was replaced, so it is read again from its start. */
static inline void events_read(const char *path, long *offset, line_handler handle, void *context)
{
    struct stat info;
    if (!path || stat(path, &info) != 0)
        return;
    if (info.st_size < *offset)
        *offset = 0;
    if (info.st_size == *offset)
        return;
    FILE *file = fopen(path, "r");
    if (!file)
        return;
    if (fseek(file, *offset, SEEK_SET) == 0) {
        char *text = NULL;
        size_t size = 0;
        ssize_t length;
        while ((length = getline(&text, &size, file)) > 0 && text[length - 1] == '\n') {
            *offset += length;
            event_line line;
            if (line_parse(text, &line))
                handle(&line, context);
        }
        free(text);
    }
    fclose(file);
}

/* IPv4 goes into v4 (as a number, a.b.c.d = a<<24|b<<16|c<<8|d) and returns 4, IPv6 goes into
   v6 (network order bytes) and returns 6, anything else returns 0. */
static inline int address_parse(const char *text, uint32_t *v4, uint8_t v6[16])
{
    struct in_addr a4;
    if (text && inet_pton(AF_INET, text, &a4) == 1) {
        *v4 = ntohl(a4.s_addr);
        return 4;
    }
    if (text && inet_pton(AF_INET6, text, v6) == 1)
        return 6;
    return 0;
}

/* "TCP", "UDP", "ICMP", "ICMPv6" or a protocol number. */
static inline int protocol_parse(const char *text)
{
    if (!text) return -1;
    if (strcasecmp(text, "TCP") == 0) return 6;
    if (strcasecmp(text, "UDP") == 0) return 17;
    if (strcasecmp(text, "ICMP") == 0 || strcasecmp(text, "ICMPv4") == 0) return 1;
    if (strcasecmp(text, "ICMPv6") == 0) return 58;
    return atoi(text);
}

/* "out"/"outbound" (the default) or "in"/"inbound". */
static inline int direction_inbound(const char *text)
{
    return text && (strcasecmp(text, "in") == 0 || strcasecmp(text, "inbound") == 0);
}

#endif
