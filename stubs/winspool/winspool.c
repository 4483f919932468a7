/*
 * Stands in for the Windows spooler API (winspool.Drv) that RawWindowsPrinter calls: the seven
 * calls it imports, over CUPS. One raw CUPS job on the named queue per document.
 * Build: gcc -shared -fPIC -o libwinspool.Drv.so winspool.c -lcups
 */
#include <stdlib.h>
#include <string.h>
#include <cups/cups.h>

typedef int BOOL;

typedef struct
{
    const char *pDocName;
    const char *pOutputFile;
    const char *pDataType;
} DOCINFOA;

typedef struct
{
    char *name;
    int job;
} PRINTER;

BOOL OpenPrinterA(const char *name, void **handle, void *defaults)
{
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL);
    PRINTER *printer;

    if (dest == NULL)
        return 0;
    cupsFreeDests(1, dest);

    printer = calloc(1, sizeof(PRINTER));
    printer->name = strdup(name);
    *handle = printer;
    return 1;
}

BOOL ClosePrinter(void *handle)
{
    PRINTER *printer = handle;

    if (printer == NULL)
        return 0;
    free(printer->name);
    free(printer);
    return 1;
}

BOOL StartDocPrinterA(void *handle, int level, DOCINFOA *info)
{
    PRINTER *printer = handle;

    printer->job = cupsCreateJob(CUPS_HTTP_DEFAULT, printer->name, info->pDocName, 0, NULL);
    if (printer->job == 0)
        return 0;
    return cupsStartDocument(CUPS_HTTP_DEFAULT, printer->name, printer->job, info->pDocName, CUPS_FORMAT_RAW, 1) == HTTP_STATUS_CONTINUE;
}

BOOL StartPagePrinter(void *handle)
{
    return handle != NULL;
}

BOOL WritePrinter(void *handle, const void *bytes, int count, int *written)
{
    *written = 0;
    if (cupsWriteRequestData(CUPS_HTTP_DEFAULT, bytes, (size_t)count) != HTTP_STATUS_CONTINUE)
        return 0;
    *written = count;
    return 1;
}

BOOL EndPagePrinter(void *handle)
{
    return handle != NULL;
}

BOOL EndDocPrinter(void *handle)
{
    PRINTER *printer = handle;

    if (printer->job == 0)
        return 0;
    printer->job = 0;
    return cupsFinishDocument(CUPS_HTTP_DEFAULT, printer->name) == IPP_STATUS_OK;
}
