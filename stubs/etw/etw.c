/*
 * Stand-in for Windows event tracing (ETW) under Mono: the advapi32 calls StartTraceW, ControlTraceW and
 * EnableTraceEx2 and kernel32's RtlFillMemory, as Telemetry's TraceEventNativeMethods declares them
 * (found through the dllmap in Telemetry/App.config). It does the calls' plain part: starting a session
 * creates its log file, named in the EVENT_TRACE_PROPERTIES block; query, stop and enable answer as Windows
 * does for a session that is or is not running. It collects no events: the log files stay empty.
 *
 *     gcc -shared -fPIC -o stubs/etw/libetwstandin.so stubs/etw/etw.c
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define ERROR_WMI_INSTANCE_NOT_FOUND 4201
#define ERROR_NO_SYSTEM_RESOURCES 1450

#define EVENT_TRACE_CONTROL_QUERY 0
#define EVENT_TRACE_CONTROL_STOP 1

/* Offset in EVENT_TRACE_PROPERTIES on 64-bit Windows. */
#define LOG_FILE_NAME_OFFSET 112

#define MAX_SESSIONS 64
#define MAX_NAME 1024

struct session
{
    char name[MAX_NAME];
    uint64_t handle;
    FILE *log;
};

static struct session sessions[MAX_SESSIONS];
static uint64_t next_handle = 1;

/* UTF-16 (Windows WCHAR) to UTF-8. */
static void to_utf8(const uint16_t *text, char *out, size_t size)
{
    size_t n = 0;
    for (; *text && n + 4 < size; text++)
    {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        }
        if (c < 0x80)
        {
            out[n++] = (char)c;
        }
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

static struct session *find(uint64_t handle, const uint16_t *name)
{
    char wanted[MAX_NAME] = "";
    if (name)
    {
        to_utf8(name, wanted, sizeof wanted);
    }
    for (int i = 0; i < MAX_SESSIONS; i++)
    {
        if (sessions[i].handle && (handle ? sessions[i].handle == handle : strcmp(sessions[i].name, wanted) == 0))
        {
            return &sessions[i];
        }
    }
    return NULL;
}

uint32_t StartTraceW(uint64_t *handle, const uint16_t *name, uint8_t *properties)
{
    if (!handle || !name || !properties)
    {
        return ERROR_INVALID_PARAMETER;
    }
    if (find(0, name))
    {
        return ERROR_ALREADY_EXISTS;
    }
    struct session *session = NULL;
    for (int i = 0; !session && i < MAX_SESSIONS; i++)
    {
        session = sessions[i].handle ? NULL : &sessions[i];
    }
    if (!session)
    {
        return ERROR_NO_SYSTEM_RESOURCES;
    }
    uint32_t offset;
    memcpy(&offset, properties + LOG_FILE_NAME_OFFSET, sizeof offset);
    if (offset)
    {
        char path[4 * MAX_NAME];
        to_utf8((const uint16_t *)(properties + offset), path, sizeof path);
        if (!(session->log = fopen(path, "wb")))
        {
            return ERROR_PATH_NOT_FOUND;
        }
    }
    to_utf8(name, session->name, sizeof session->name);
    session->handle = next_handle++;
    *handle = session->handle;
    return ERROR_SUCCESS;
}

uint32_t ControlTraceW(uint64_t handle, const uint16_t *name, uint8_t *properties, uint32_t code)
{
    struct session *session = find(handle, name);
    if (!session)
    {
        return ERROR_WMI_INSTANCE_NOT_FOUND;
    }
    switch (code)
    {
    case EVENT_TRACE_CONTROL_QUERY:
        return ERROR_SUCCESS;
    case EVENT_TRACE_CONTROL_STOP:
        if (session->log)
        {
            fclose(session->log);
        }
        memset(session, 0, sizeof *session);
        return ERROR_SUCCESS;
    default:
        return ERROR_INVALID_PARAMETER;
    }
}

uint32_t EnableTraceEx2(uint64_t handle, const void *provider, uint32_t code, uint8_t level, uint64_t any_keyword,
                        uint64_t all_keyword, uint32_t timeout, void *parameters)
{
    if (!provider || code > 2)
    {
        return ERROR_INVALID_PARAMETER;
    }
    return find(handle, NULL) ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
}

void RtlFillMemory(void *destination, uint32_t length, uint8_t fill)
{
    memset(destination, fill, length);
}
