/* Stands in for Windows Installer (msi.dll): the calls that DTF's Session makes for the custom action.
   Records hold their field strings, INFO messages go to standard output as install log lines,
   and properties are kept per session handle. Strings are UTF-16, as the installer's W calls take them. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define INSTALLMESSAGE_INFO 0x04000000
#define RECORD_BASE 0x40000000u

typedef uint16_t wchar;

typedef struct { unsigned count; wchar **fields; } record;
typedef struct property { unsigned session; wchar *name, *value; struct property *next; } property;

static record *records[1024];
static property *properties;

static size_t wlen(const wchar *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static wchar *wdup(const wchar *s)
{
    size_t n = wlen(s);
    wchar *d = malloc((n + 1) * sizeof(wchar));
    if (n) memcpy(d, s, n * sizeof(wchar));
    d[n] = 0;
    return d;
}

static record *find_record(unsigned h)
{
    return h >= RECORD_BASE && h - RECORD_BASE < 1024 ? records[h - RECORD_BASE] : NULL;
}

unsigned MsiCreateRecord(unsigned count)
{
    for (unsigned i = 0; i < 1024; i++)
        if (!records[i]) {
            records[i] = malloc(sizeof(record));
            records[i]->count = count;
            records[i]->fields = calloc(count + 1, sizeof(wchar *));
            return RECORD_BASE + i;
        }
    return 0;
}

unsigned MsiRecordGetFieldCount(unsigned h)
{
    record *r = find_record(h);
    return r ? r->count : (unsigned)-1;
}

unsigned MsiRecordSetString(unsigned h, unsigned field, const wchar *value)
{
    record *r = find_record(h);
    if (!r || field > r->count) return ERROR_INVALID_HANDLE;
    free(r->fields[field]);
    r->fields[field] = wdup(value);
    return ERROR_SUCCESS;
}

unsigned MsiCloseHandle(unsigned h)
{
    record *r = find_record(h);
    if (r) {
        for (unsigned i = 0; i <= r->count; i++) free(r->fields[i]);
        free(r->fields);
        free(r);
        records[h - RECORD_BASE] = NULL;
    }
    return ERROR_SUCCESS;
}

/* Writes one UTF-16 string to standard output. The action logs ASCII; other characters print as '?'. */
static void print_ascii(const wchar *s)
{
    for (size_t i = 0; s && s[i]; i++) putchar(s[i] < 0x80 ? s[i] : '?');
}

int MsiProcessMessage(unsigned session, unsigned type, unsigned h)
{
    record *r = find_record(h);
    if (!r) return -1;
    if ((type & 0xFF000000) == INSTALLMESSAGE_INFO) {
        print_ascii(r->fields[0]);
        putchar('\n');
        fflush(stdout);
    }
    return 0;
}

/* An immediate action: not scheduled, commit or rollback. */
int MsiGetMode(unsigned session, int mode) { return 0; }

static property *find_property(unsigned session, const wchar *name)
{
    size_t n = wlen(name);
    for (property *p = properties; p; p = p->next)
        if (p->session == session && wlen(p->name) == n && !memcmp(p->name, name, n * sizeof(wchar)))
            return p;
    return NULL;
}

unsigned MsiSetProperty(unsigned session, const wchar *name, const wchar *value)
{
    property *p = find_property(session, name);
    if (!p) {
        p = calloc(1, sizeof(property));
        p->session = session;
        p->name = wdup(name);
        p->next = properties;
        properties = p;
    }
    free(p->value);
    p->value = wdup(value);
    return ERROR_SUCCESS;
}

unsigned MsiGetProperty(unsigned session, const wchar *name, wchar *buffer, unsigned *size)
{
    property *p = find_property(session, name);
    const wchar *value = p ? p->value : NULL;
    unsigned n = wlen(value);
    if (*size <= n) {
        *size = n;
        return ERROR_MORE_DATA;
    }
    if (n) memcpy(buffer, value, n * sizeof(wchar));
    buffer[n] = 0;
    *size = n;
    return ERROR_SUCCESS;
}
