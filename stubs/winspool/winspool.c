/*
 * Stand-in for the Windows spooler API (winspool.drv) on Linux, over CUPS.
 * Built as libwinspool.drv.so, the name .NET looks for when PrinterQueue loads "winspool.drv".
 * Only the four functions PrinterQueue calls: OpenPrinter, EnumJobs, SetJob, ClosePrinter.
 */
#include <cups/cups.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

typedef int BOOL;

/* Laid out as PrinterQueue's JobInfo1; only JobId is filled. */
typedef struct {
    uint32_t JobId;
    char16_t *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    uint32_t Status, Priority, Position, TotalPages, PagesPrinted;
    uint16_t Submitted[8];
} JOB_INFO_1;

typedef struct { char name[256]; } PRINTER;

#define JOB_CONTROL_CANCEL 3
#define JOB_CONTROL_DELETE 5

BOOL OpenPrinter(const char16_t *name, void **handle, void *defaults)
{
    (void)defaults;
    *handle = NULL;
    if (!name) return 0;
    PRINTER *p = calloc(1, sizeof(PRINTER));
    /* The name is taken as UTF-16; characters outside ASCII become '?', which CUPS queue names never hold. */
    size_t i = 0;
    for (; name[i] && i < sizeof(p->name) - 1; i++) p->name[i] = name[i] < 128 ? (char)name[i] : '?';
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, p->name, NULL);
    if (!dest) { free(p); return 0; }
    cupsFreeDests(1, dest);
    *handle = p;
    return 1;
}

BOOL EnumJobs(void *handle, uint32_t firstJob, uint32_t noJobs, uint32_t level, void *buf, uint32_t cbBuf,
              uint32_t *needed, uint32_t *returned)
{
    PRINTER *p = handle;
    *needed = 0; *returned = 0;
    if (!p || level != 1) return 0;
    cups_job_t *jobs;
    int n = cupsGetJobs2(CUPS_HTTP_DEFAULT, &jobs, p->name, 0, CUPS_WHICHJOBS_ACTIVE);
    if (n < 0) return 0;
    uint32_t count = firstJob < (uint32_t)n ? (uint32_t)n - firstJob : 0;
    if (count > noJobs) count = noJobs;
    *needed = count * sizeof(JOB_INFO_1);
    if (!buf || cbBuf < *needed) { cupsFreeJobs(n, jobs); return count == 0; }
    JOB_INFO_1 *out = buf;
    memset(out, 0, *needed);
    for (uint32_t i = 0; i < count; i++) out[i].JobId = (uint32_t)jobs[firstJob + i].id;
    *returned = count;
    cupsFreeJobs(n, jobs);
    return 1;
}

BOOL SetJob(void *handle, uint32_t jobId, uint32_t level, void *job, uint32_t command)
{
    PRINTER *p = handle;
    (void)level; (void)job;
    if (!p || (command != JOB_CONTROL_CANCEL && command != JOB_CONTROL_DELETE)) return 0;
    return cupsCancelJob2(CUPS_HTTP_DEFAULT, p->name, (int)jobId, command == JOB_CONTROL_DELETE) == IPP_STATUS_OK;
}

BOOL ClosePrinter(void *handle)
{
    free(handle);
    return handle != NULL;
}
