/* Stand-in for Windows' setupapi.dll and winspool.drv under Mono, built from this one file by gcc
   as libsetupapi.so and libwinspool.drv.so and found through LD_LIBRARY_PATH.
   SetupDi* list the devices of Win32_PnPEntity.txt in the folder named by WINDOWS_STANDIN_DIR.
   OpenPrinterW fails with 1801 (ERROR_INVALID_PRINTER_NAME) unless Win32_Printer.txt there holds
   the queue, and a job's bytes go to spool/<queue>.prn there. Strings are UTF-16, as Mono marshals
   them; errors go through errno, which Mono reads for SetLastError. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

typedef int BOOL;
typedef uint16_t WCHAR;

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784
#define ERROR_INVALID_PRINTER_NAME 1801

typedef struct { char **lines; uint32_t count; } DeviceList;
typedef struct { uint32_t cbSize; unsigned char ClassGuid[16]; uint32_t DevInst; void *Reserved; } SP_DEVINFO_DATA;
typedef struct { WCHAR *pDocName; WCHAR *pOutputFile; WCHAR *pDatatype; } DOC_INFO_1W;
typedef struct { char name[1024]; FILE *job; } Printer;

static const char *host_dir(void)
{
    const char *dir = getenv("WINDOWS_STANDIN_DIR");
    return dir ? dir : ".";
}

static char **read_class(const char *class_name, uint32_t *count)
{
    char path[4096], line[8192];
    char **lines = NULL;
    *count = 0;
    snprintf(path, sizeof path, "%s/%s.txt", host_dir(), class_name);
    FILE *file = fopen(path, "r");
    if (!file) return NULL;
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!line[0]) continue;
        lines = realloc(lines, (*count + 1) * sizeof *lines);
        lines[(*count)++] = strdup(line);
    }
    fclose(file);
    return lines;
}

static void free_lines(char **lines, uint32_t count)
{
    for (uint32_t i = 0; i < count; i++) free(lines[i]);
    free(lines);
}

/* Copies the value of Key=value from a tab-separated line; 0 when the line has no such key. */
static int field(const char *line, const char *key, char *out, size_t size)
{
    size_t key_length = strlen(key);
    for (const char *p = line; p; p = strchr(p, '\t') ? strchr(p, '\t') + 1 : NULL) {
        if (strncmp(p, key, key_length) == 0 && p[key_length] == '=') {
            size_t length = strcspn(p + key_length + 1, "\t");
            if (length >= size) length = size - 1;
            memcpy(out, p + key_length + 1, length);
            out[length] = 0;
            return 1;
        }
    }
    return 0;
}

static void utf16_to_utf8(const WCHAR *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* Returns the number of UTF-16 units written, the terminating NUL included. */
static uint32_t utf8_to_utf16(const char *in, WCHAR *out)
{
    const unsigned char *s = (const unsigned char *)in;
    uint32_t n = 0;
    while (*s) {
        uint32_t c = *s++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        while (extra-- > 0 && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; out[n++] = (WCHAR)(0xD800 + (c >> 10)); c = 0xDC00 + (c & 0x3FF); }
        out[n++] = (WCHAR)c;
    }
    out[n++] = 0;
    return n;
}

void *SetupDiGetClassDevsW(const void *class_guid, const WCHAR *enumerator, void *parent, uint32_t flags)
{
    DeviceList *list = calloc(1, sizeof *list);
    list->lines = read_class("Win32_PnPEntity", &list->count);
    return list;
}

BOOL SetupDiEnumDeviceInfo(void *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    DeviceList *list = set;
    if (data->cbSize != sizeof *data) { errno = ERROR_INVALID_USER_BUFFER; return 0; }
    if (index >= list->count) { errno = ERROR_NO_MORE_ITEMS; return 0; }
    data->DevInst = index;
    return 1;
}

/* Copies a device's property as UTF-16 into buffer; multi adds the second NUL of a
   REG_MULTI_SZ. */
static BOOL device_string(void *set, SP_DEVINFO_DATA *data, const char *key, int multi, void *buffer, uint32_t size, uint32_t *required)
{
    DeviceList *list = set;
    char value[4096];
    WCHAR wide[4098];
    if (data->DevInst >= list->count || !field(list->lines[data->DevInst], key, value, sizeof value)) {
        errno = ERROR_INVALID_DATA;
        return 0;
    }
    uint32_t units = utf8_to_utf16(value, wide);
    if (multi) wide[units++] = 0;
    if (required) *required = units * 2;
    if (units * 2 > size) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memcpy(buffer, wide, units * 2);
    return 1;
}

BOOL SetupDiGetDeviceInstanceIdW(void *set, SP_DEVINFO_DATA *data, WCHAR *buffer, uint32_t size, uint32_t *required)
{
    uint32_t bytes = 0;
    BOOL ok = device_string(set, data, "PNPDeviceID", 0, buffer, size * 2, &bytes);
    if (required) *required = bytes / 2;
    return ok;
}

BOOL SetupDiGetDeviceRegistryPropertyW(void *set, SP_DEVINFO_DATA *data, uint32_t property, uint32_t *type, void *buffer, uint32_t size, uint32_t *required)
{
    const char *key = property == 0x0 ? "Description" : property == 0x1 ? "HardwareID" : property == 0x7 ? "PNPClass" :
        property == 0xB ? "Manufacturer" : property == 0xC ? "Name" : NULL;
    if (!key) { errno = ERROR_INVALID_DATA; return 0; }
    if (type) *type = property == 0x1 ? 7 : 1;
    return device_string(set, data, key, property == 0x1, buffer, size, required);
}

BOOL SetupDiDestroyDeviceInfoList(void *set)
{
    DeviceList *list = set;
    free_lines(list->lines, list->count);
    free(list);
    return 1;
}

BOOL OpenPrinterW(const WCHAR *name, void **handle, void *defaults)
{
    char wanted[1024], queue[1024];
    uint32_t count;
    char **lines = read_class("Win32_Printer", &count);
    BOOL found = 0;
    utf16_to_utf8(name, wanted, sizeof wanted);
    for (uint32_t i = 0; i < count && !found; i++) found = field(lines[i], "Name", queue, sizeof queue) && strcasecmp(queue, wanted) == 0;
    free_lines(lines, count);
    *handle = NULL;
    if (!found) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    Printer *printer = calloc(1, sizeof *printer);
    strcpy(printer->name, queue);
    *handle = printer;
    return 1;
}

uint32_t StartDocPrinterW(void *handle, uint32_t level, DOC_INFO_1W *info)
{
    static uint32_t job_id;
    Printer *printer = handle;
    char path[4096];
    if (!printer || printer->job) { errno = ERROR_INVALID_HANDLE; return 0; }
    snprintf(path, sizeof path, "%s/spool", host_dir());
    mkdir(path, 0777);
    snprintf(path, sizeof path, "%s/spool/%s.prn", host_dir(), printer->name);
    printer->job = fopen(path, "wb");
    if (!printer->job) return 0;
    return ++job_id;
}

BOOL StartPagePrinter(void *handle) { return handle != NULL; }

BOOL EndPagePrinter(void *handle) { return handle != NULL; }

BOOL WritePrinter(void *handle, const void *bytes, uint32_t count, uint32_t *written)
{
    Printer *printer = handle;
    if (!printer || !printer->job) { errno = ERROR_INVALID_HANDLE; return 0; }
    *written = (uint32_t)fwrite(bytes, 1, count, printer->job);
    return 1;
}

BOOL EndDocPrinter(void *handle)
{
    Printer *printer = handle;
    if (!printer || !printer->job) { errno = ERROR_INVALID_HANDLE; return 0; }
    fclose(printer->job);
    printer->job = NULL;
    return 1;
}

BOOL ClosePrinter(void *handle)
{
    Printer *printer = handle;
    if (!printer) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (printer->job) fclose(printer->job);
    free(printer);
    return 1;
}
