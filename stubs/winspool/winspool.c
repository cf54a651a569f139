/*
 * Stand-in for the Windows print spooler (winspool.drv) on Linux: the calls that src/Printing.cs
 * makes, handed on to CUPS through libcups. .NET finds it as libwinspool.drv.so on LD_LIBRARY_PATH.
 * Strings are UTF-16 (CharSet.Unicode); errno carries the Windows error code for SetLastError.
 */
#include <cups/cups.h>
#include <errno.h>
#include <iconv.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_PRINT_FAILED 1798 /* ERROR_INVALID_PRINTER_STATE: CUPS refused */
#define PRINTER_ATTRIBUTE_LOCAL 0x40

typedef struct { char16_t *pPrinterName; char16_t *pServerName; unsigned Attributes; } PRINTER_INFO_4;
typedef struct { char16_t *pDocName; char16_t *pOutputFile; char16_t *pDatatype; } DOC_INFO_1;
typedef struct { char name[256]; char *docName; int job; } PRINTER;

static int fail(int code) { errno = code; return 0; }

/* Converts between UTF-8 and UTF-16LE; out holds at least 4 * (length + 1) bytes. */
static size_t convert(const char *to, const char *from, const void *in, size_t inBytes, void *out)
{
    size_t outBytes = 4 * (inBytes + 1), left = outBytes;
    char *inPtr = (char *)in, *outPtr = out;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &inPtr, &inBytes, &outPtr, &left);
    iconv_close(cd);
    memset(outPtr, 0, 2);
    return outBytes - left; /* bytes written, without the terminator */
}

static char *utf8(const char16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(4 * (2 * n + 1));
    convert("UTF-8", "UTF-16LE", s, 2 * n, out);
    return out;
}

/* Writes the name as UTF-16 at out (when not NULL) and gives its length in chars with the terminator. */
static size_t utf16(const char *s, char16_t *out)
{
    char16_t *tmp = malloc(4 * (strlen(s) + 1));
    size_t chars = convert("UTF-16LE", "UTF-8", s, strlen(s), tmp) / 2 + 1;
    if (out) memcpy(out, tmp, 2 * chars);
    free(tmp);
    return chars;
}

/* Level 4 only; every CUPS destination counts as a local printer. */
int EnumPrinters(int flags, char16_t *name, int level, unsigned char *buf, int cbBuf, int *needed, int *returned)
{
    cups_dest_t *dests;
    int count = cupsGetDests(&dests), size = count * sizeof(PRINTER_INFO_4);
    for (int i = 0; i < count; i++) size += 2 * utf16(dests[i].name, NULL);
    *needed = size;
    *returned = 0;
    if (!buf || cbBuf < size) {
        cupsFreeDests(count, dests);
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }

    PRINTER_INFO_4 *info = (PRINTER_INFO_4 *)buf;
    char16_t *strings = (char16_t *)(info + count);
    for (int i = 0; i < count; i++) {
        info[i] = (PRINTER_INFO_4){ strings, NULL, PRINTER_ATTRIBUTE_LOCAL };
        strings += utf16(dests[i].name, strings);
    }
    *returned = count;
    cupsFreeDests(count, dests);
    return 1;
}

int GetDefaultPrinter(char16_t *buffer, int *size)
{
    cups_dest_t *dests;
    int count = cupsGetDests(&dests), ok = 0, needed = 0;
    cups_dest_t *dest = cupsGetDest(NULL, NULL, count, dests);
    if (dest) {
        needed = utf16(dest->name, NULL);
        ok = buffer && *size >= needed;
        if (ok) utf16(dest->name, buffer);
    }
    *size = needed;
    cupsFreeDests(count, dests);
    return ok ? 1 : fail(ERROR_INSUFFICIENT_BUFFER);
}

int OpenPrinterW(char16_t *name, PRINTER **handle, void *defaults)
{
    char *printer = utf8(name);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, printer, NULL);
    *handle = NULL;
    if (dest && strlen(printer) < sizeof((*handle)->name)) {
        *handle = calloc(1, sizeof(PRINTER));
        strcpy((*handle)->name, printer);
    }
    cupsFreeDests(dest ? 1 : 0, dest);
    free(printer);
    return *handle ? 1 : fail(ERROR_INVALID_PRINTER_NAME);
}

int ClosePrinter(PRINTER *p)
{
    free(p->docName);
    free(p);
    return 1;
}

int StartDocPrinterW(PRINTER *p, int level, DOC_INFO_1 *info)
{
    p->docName = utf8(info->pDocName ? info->pDocName : u"");
    p->job = cupsCreateJob(CUPS_HTTP_DEFAULT, p->name, p->docName, 0, NULL);
    return p->job ? p->job : fail(ERROR_PRINT_FAILED);
}

int StartPagePrinter(PRINTER *p)
{
    return cupsStartDocument(CUPS_HTTP_DEFAULT, p->name, p->job, p->docName, CUPS_FORMAT_RAW, 1) == HTTP_STATUS_CONTINUE
        ? 1 : fail(ERROR_PRINT_FAILED);
}

int WritePrinter(PRINTER *p, const char *buf, int count, int *written)
{
    *written = cupsWriteRequestData(CUPS_HTTP_DEFAULT, buf, count) == HTTP_STATUS_CONTINUE ? count : 0;
    return *written == count ? 1 : fail(ERROR_PRINT_FAILED);
}

int EndPagePrinter(PRINTER *p)
{
    return 1;
}

int EndDocPrinter(PRINTER *p)
{
    return cupsFinishDocument(CUPS_HTTP_DEFAULT, p->name) == IPP_STATUS_OK ? 1 : fail(ERROR_PRINT_FAILED);
}
