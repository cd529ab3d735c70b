/*
 * Stand-in for the Windows spooler (winspool.drv) on Linux, built as bin/libwinspool.drv.so so
 * that Mono finds it beside Programa.exe. Each call is handed on to CUPS through libcups. Only the
 * functions that Programa.cs imports are here, and only the fields that it reads are filled.
 * Strings are UTF-16, as the imports are CharSet.Unicode; a failing call returns 0 and leaves the
 * Windows error code in errno, which Mono hands to Marshal.GetLastWin32Error.
 */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#include "utf8.h"

#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_GEN_FAILURE 31
#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_PRINTER_NAME 1801

typedef struct {
    wchar16 *pPrinterName, *pServerName;
    uint32_t Attributes;
} PRINTER_INFO_4;

typedef struct {
    wchar16 *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    wchar16 *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

typedef struct {
    uint32_t JobId;
    wchar16 *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    uint32_t Status, Priority, Position, TotalPages, PagesPrinted;
    uint16_t Submitted[8];
} JOB_INFO_1;

typedef struct {
    wchar16 *pDocName, *pOutputFile, *pDatatype;
} DOC_INFO_1;

/* What OpenPrinter hands out: the queue's name and the job whose document is open, if any. */
typedef struct {
    char *nombre;
    int trabajo;
} Impresora;

static int falla(int error)
{
    errno = error;
    return 0;
}

/* Writes s as UTF-16 with its null to d, when d is not null; returns the bytes that takes. */
static size_t a_utf16(const char *s, wchar16 *d)
{
    const unsigned char *p = (const unsigned char *)(s ? s : "");
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        int resto = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (resto) c &= 0x3F >> resto;
        while (resto-- > 0 && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (d) {
                d[n] = 0xD800 | (c - 0x10000) >> 10;
                d[n + 1] = 0xDC00 | (c & 0x3FF);
            }
            n += 2;
        } else {
            if (d) d[n] = c;
            n++;
        }
    }
    if (d) d[n] = 0;
    return (n + 1) * sizeof(wchar16);
}

/* Puts s at *fin, the free part of a caller's buffer after its structures; returns where. */
static wchar16 *poner(char **fin, const char *s)
{
    wchar16 *d = (wchar16 *)*fin;
    *fin += a_utf16(s, d);
    return d;
}

static cups_dest_t *destino(const char *nombre)
{
    return cupsGetNamedDest(CUPS_HTTP_DEFAULT, nombre, NULL);
}

int OpenPrinter(const wchar16 *impresora, void **h, void *defaults)
{
    (void)defaults;
    *h = NULL;
    if (!impresora) return falla(ERROR_INVALID_PRINTER_NAME);
    char *nombre = a_utf8(impresora);
    cups_dest_t *d = destino(nombre);
    free(nombre);
    if (!d) return falla(ERROR_INVALID_PRINTER_NAME);
    Impresora *p = calloc(1, sizeof(Impresora));
    p->nombre = strdup(d->name);
    cupsFreeDests(1, d);
    *h = p;
    return 1;
}

int ClosePrinter(Impresora *h)
{
    if (!h) return falla(ERROR_INVALID_PARAMETER);
    free(h->nombre);
    free(h);
    return 1;
}

int EnumPrinters(uint32_t flags, const wchar16 *nombre, int nivel, void *buf, int cb, int *necesario, int *devueltos)
{
    (void)flags;
    (void)nombre;
    *necesario = *devueltos = 0;
    if (nivel != 4) return falla(ERROR_INVALID_LEVEL);
    cups_dest_t *dests;
    int n = cupsGetDests2(CUPS_HTTP_DEFAULT, &dests), cuantos = 0;
    size_t total = 0;
    for (int i = 0; i < n; i++)
        if (!dests[i].instance) {
            total += sizeof(PRINTER_INFO_4) + a_utf16(dests[i].name, NULL);
            cuantos++;
        }
    *necesario = (int)total;
    if (!buf || (size_t)cb < total) {
        cupsFreeDests(n, dests);
        return falla(ERROR_INSUFFICIENT_BUFFER);
    }
    memset(buf, 0, total);
    PRINTER_INFO_4 *info = buf;
    char *fin = (char *)(info + cuantos);
    for (int i = 0; i < n; i++)
        if (!dests[i].instance) (info++)->pPrinterName = poner(&fin, dests[i].name);
    cupsFreeDests(n, dests);
    *devueltos = cuantos;
    return 1;
}

int GetDefaultPrinter(wchar16 *buf, int *tam)
{
    cups_dest_t *d = destino(NULL);
    if (!d) {
        *tam = 0;
        return falla(ERROR_NOT_FOUND);
    }
    int caracteres = (int)(a_utf16(d->name, NULL) / sizeof(wchar16));
    int cabe = buf && *tam >= caracteres;
    if (cabe) a_utf16(d->name, buf);
    cupsFreeDests(1, d);
    *tam = caracteres;
    return cabe ? 1 : falla(ERROR_INSUFFICIENT_BUFFER);
}

int GetPrinter(Impresora *h, int nivel, void *buf, int cb, int *necesario)
{
    *necesario = 0;
    if (!h) return falla(ERROR_INVALID_PARAMETER);
    if (nivel != 2) return falla(ERROR_INVALID_LEVEL);
    cups_dest_t *d = destino(h->nombre);
    if (!d) return falla(ERROR_INVALID_PRINTER_NAME);
    const char *modelo = cupsGetOption("printer-make-and-model", d->num_options, d->options);
    const char *uri = cupsGetOption("device-uri", d->num_options, d->options);
    const char *estado = cupsGetOption("printer-state", d->num_options, d->options);
    const char *motivos = cupsGetOption("printer-state-reasons", d->num_options, d->options);
    size_t total = sizeof(PRINTER_INFO_2) + a_utf16(modelo, NULL) + a_utf16(uri, NULL);
    *necesario = (int)total;
    if (!buf || (size_t)cb < total) {
        cupsFreeDests(1, d);
        return falla(ERROR_INSUFFICIENT_BUFFER);
    }
    memset(buf, 0, total);
    PRINTER_INFO_2 *info = buf;
    char *fin = (char *)(info + 1);
    info->pDriverName = poner(&fin, modelo);
    info->pPortName = poner(&fin, uri);
    int e = estado ? atoi(estado) : IPP_PSTATE_IDLE;
    if (e == IPP_PSTATE_STOPPED) info->Status |= 0x1;
    if (e == IPP_PSTATE_PROCESSING) info->Status |= 0x400;
    if (motivos && strstr(motivos, "offline")) info->Status |= 0x80;
    cupsFreeDests(1, d);
    return 1;
}

int StartDocPrinter(Impresora *h, int nivel, DOC_INFO_1 *doc)
{
    if (!h || !doc) return falla(ERROR_INVALID_PARAMETER);
    if (nivel != 1) return falla(ERROR_INVALID_LEVEL);
    char *titulo = a_utf8(doc->pDocName ? doc->pDocName : (const wchar16 *)u"");
    char *tipo = doc->pDatatype ? a_utf8(doc->pDatatype) : strdup("");
    const char *formato = strcmp(tipo, "RAW") == 0 ? CUPS_FORMAT_RAW : CUPS_FORMAT_AUTO;
    int trabajo = cupsCreateJob(CUPS_HTTP_DEFAULT, h->nombre, titulo, 0, NULL);
    if (trabajo > 0 && cupsStartDocument(CUPS_HTTP_DEFAULT, h->nombre, trabajo, titulo, formato, 1)
                           != HTTP_STATUS_CONTINUE) {
        cupsCancelJob2(CUPS_HTTP_DEFAULT, h->nombre, trabajo, 1);
        trabajo = 0;
    }
    free(titulo);
    free(tipo);
    h->trabajo = trabajo;
    return trabajo > 0 ? trabajo : falla(ERROR_GEN_FAILURE);
}

int StartPagePrinter(Impresora *h)
{
    return h && h->trabajo ? 1 : falla(ERROR_INVALID_PARAMETER);
}

int EndPagePrinter(Impresora *h)
{
    return StartPagePrinter(h);
}

int WritePrinter(Impresora *h, const void *datos, int n, int *escritos)
{
    *escritos = 0;
    if (!h || !h->trabajo) return falla(ERROR_INVALID_PARAMETER);
    if (n > 0 && cupsWriteRequestData(CUPS_HTTP_DEFAULT, datos, (size_t)n) != HTTP_STATUS_CONTINUE)
        return falla(ERROR_GEN_FAILURE);
    *escritos = n;
    return 1;
}

int EndDocPrinter(Impresora *h)
{
    if (!h || !h->trabajo) return falla(ERROR_INVALID_PARAMETER);
    h->trabajo = 0;
    return cupsFinishDocument(CUPS_HTTP_DEFAULT, h->nombre) <= IPP_STATUS_OK_CONFLICTING
        ? 1 : falla(ERROR_GEN_FAILURE);
}

/* A job as the IPP Get-Jobs answer gives it. */
typedef struct {
    int id, estado, paginas, impresas;
    const char *titulo;
} Trabajo;

int EnumJobs(Impresora *h, int primero, int numero, int nivel, void *buf, int cb, int *necesario, int *devueltos)
{
    static const char *const pedidos[] = {"job-id", "job-name", "job-state", "job-impressions",
                                          "job-impressions-completed"};
    *necesario = *devueltos = 0;
    if (!h) return falla(ERROR_INVALID_PARAMETER);
    if (nivel != 1) return falla(ERROR_INVALID_LEVEL);
    char uri[HTTP_MAX_URI];
    httpAssembleURIf(HTTP_URI_CODING_ALL, uri, sizeof(uri), "ipp", NULL, "localhost", ippPort(),
                     "/printers/%s", h->nombre);
    ipp_t *pedido = ippNewRequest(IPP_OP_GET_JOBS);
    ippAddString(pedido, IPP_TAG_OPERATION, IPP_TAG_URI, "printer-uri", NULL, uri);
    ippAddString(pedido, IPP_TAG_OPERATION, IPP_TAG_NAME, "requesting-user-name", NULL, cupsUser());
    ippAddStrings(pedido, IPP_TAG_OPERATION, IPP_TAG_KEYWORD, "requested-attributes",
                  (int)(sizeof(pedidos) / sizeof(pedidos[0])), NULL, pedidos);
    ipp_t *respuesta = cupsDoRequest(CUPS_HTTP_DEFAULT, pedido, "/");
    if (!respuesta || ippGetStatusCode(respuesta) > IPP_STATUS_OK_CONFLICTING) {
        ippDelete(respuesta);
        return falla(ERROR_GEN_FAILURE);
    }

    /* Each job is one group of attributes; jobs before primero and after numero are left out. */
    int capacidad = 0, cuantos = 0, visto = 0, dentro = 0;
    for (ipp_attribute_t *a = ippFirstAttribute(respuesta); a; a = ippNextAttribute(respuesta))
        capacidad += ippGetGroupTag(a) == IPP_TAG_JOB && !strcmp(ippGetName(a), "job-id");
    Trabajo *trabajos = calloc(capacidad + 1, sizeof(Trabajo)), *t = NULL;
    for (ipp_attribute_t *a = ippFirstAttribute(respuesta); a; a = ippNextAttribute(respuesta)) {
        if (ippGetGroupTag(a) != IPP_TAG_JOB) {
            dentro = 0;
            continue;
        }
        if (!dentro) {
            dentro = 1;
            t = visto++ >= primero && cuantos < numero ? &trabajos[cuantos++] : NULL;
        }
        if (!t) continue;
        const char *nombre = ippGetName(a);
        if (!strcmp(nombre, "job-id")) t->id = ippGetInteger(a, 0);
        else if (!strcmp(nombre, "job-name")) t->titulo = ippGetString(a, 0, NULL);
        else if (!strcmp(nombre, "job-state")) t->estado = ippGetInteger(a, 0);
        else if (!strcmp(nombre, "job-impressions")) t->paginas = ippGetInteger(a, 0);
        else if (!strcmp(nombre, "job-impressions-completed")) t->impresas = ippGetInteger(a, 0);
    }
    size_t total = 0;
    for (int i = 0; i < cuantos; i++) total += sizeof(JOB_INFO_1) + a_utf16(trabajos[i].titulo, NULL);

    *necesario = (int)total;
    int ok = buf && (size_t)cb >= total;
    if (ok) {
        memset(buf, 0, total);
        JOB_INFO_1 *info = buf;
        char *fin = (char *)(info + cuantos);
        for (int i = 0; i < cuantos; i++, info++) {
            info->JobId = trabajos[i].id;
            info->pDocument = poner(&fin, trabajos[i].titulo);
            info->Status = trabajos[i].estado == IPP_JSTATE_HELD ? 0x1
                         : trabajos[i].estado == IPP_JSTATE_PROCESSING ? 0x10 : 0;
            info->TotalPages = trabajos[i].paginas;
            info->PagesPrinted = trabajos[i].impresas;
        }
        *devueltos = cuantos;
    }
    free(trabajos);
    ippDelete(respuesta);
    return ok ? 1 : falla(ERROR_INSUFFICIENT_BUFFER);
}

int SetJob(Impresora *h, uint32_t trabajo, int nivel, void *buf, uint32_t comando)
{
    (void)nivel;
    (void)buf;
    if (!h || comando != 5) return falla(ERROR_INVALID_PARAMETER);
    /* CUPS finds a job by its id alone, so it must first be seen in this queue. */
    cups_job_t *trabajos;
    int n = cupsGetJobs2(CUPS_HTTP_DEFAULT, &trabajos, h->nombre, 0, CUPS_WHICHJOBS_ACTIVE), esta = 0;
    for (int i = 0; i < n; i++) esta |= trabajos[i].id == (int)trabajo;
    cupsFreeJobs(n, trabajos);
    if (!esta) return falla(ERROR_INVALID_PARAMETER);
    return cupsCancelJob2(CUPS_HTTP_DEFAULT, h->nombre, (int)trabajo, 1) <= IPP_STATUS_OK_CONFLICTING
        ? 1 : falla(ERROR_GEN_FAILURE);
}
