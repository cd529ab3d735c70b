/*
 * Stand-in for the Windows shell's link object (the ShellLink coclass) on Linux, built as
 * bin/libole32.dll.so. Mono creates a [ComImport] class through CoCreateInstance in ole32.dll;
 * that call comes from mscorlib, so Mono finds this library only through LD_LIBRARY_PATH. The
 * object answers IShellLinkW and IPersistFile; IPersistFile.Save writes the shortcut as UTF-8
 * text, one Name=value line for each value set.
 */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#include "utf8.h"

typedef int32_t HRESULT;
typedef struct {
    uint32_t d1;
    uint16_t d2, d3;
    uint8_t d4[8];
} GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

#define OLE_GUID(a) {a, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}}
static const GUID CLSID_ShellLink = OLE_GUID(0x00021401), IID_IUnknown = OLE_GUID(0x00000000),
                  IID_IShellLinkW = OLE_GUID(0x000214F9), IID_IPersistFile = OLE_GUID(0x0000010B);

/* The values kept, in the order they are saved, with the name each is saved under. */
enum { DESTINO, CARPETA, DESCRIPCION, MOSTRAR, VALORES };
static const char *const NOMBRES[VALORES] = {"Destino", "Carpeta", "Descripcion", "Mostrar"};

/* One object, two interfaces: each interface pointer points at its own vtable slot here. */
typedef struct {
    void *const *enlace;
    void *const *archivo;
    int referencias;
    char *valores[VALORES];
} Enlace;

static Enlace *desde_archivo(void *yo) { return (Enlace *)((char *)yo - offsetof(Enlace, archivo)); }

static HRESULT QueryInterface(Enlace *e, const GUID *iid, void **sale)
{
    if (!sale) return E_POINTER;
    *sale = !memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IShellLinkW, sizeof(GUID))
        ? (void *)&e->enlace : !memcmp(iid, &IID_IPersistFile, sizeof(GUID)) ? (void *)&e->archivo : NULL;
    if (!*sale) return E_NOINTERFACE;
    e->referencias++;
    return S_OK;
}

static uint32_t AddRef(Enlace *e) { return ++e->referencias; }

static uint32_t Release(Enlace *e)
{
    int quedan = --e->referencias;
    if (quedan == 0) {
        for (int i = 0; i < VALORES; i++) free(e->valores[i]);
        free(e);
    }
    return quedan;
}

static HRESULT Poner(Enlace *e, int cual, char *valor)
{
    free(e->valores[cual]);
    e->valores[cual] = valor;
    return S_OK;
}

static HRESULT SetDescription(Enlace *e, const wchar16 *s) { return s ? Poner(e, DESCRIPCION, a_utf8(s)) : E_POINTER; }
static HRESULT SetWorkingDirectory(Enlace *e, const wchar16 *s) { return s ? Poner(e, CARPETA, a_utf8(s)) : E_POINTER; }
static HRESULT SetPath(Enlace *e, const wchar16 *s) { return s ? Poner(e, DESTINO, a_utf8(s)) : E_POINTER; }

static HRESULT SetShowCmd(Enlace *e, int mostrar)
{
    char texto[16];
    snprintf(texto, sizeof(texto), "%d", mostrar);
    return Poner(e, MOSTRAR, strdup(texto));
}

static HRESULT NoImplementado(void) { return E_NOTIMPL; }

static HRESULT ArchivoQueryInterface(void *yo, const GUID *iid, void **sale) { return QueryInterface(desde_archivo(yo), iid, sale); }
static uint32_t ArchivoAddRef(void *yo) { return AddRef(desde_archivo(yo)); }
static uint32_t ArchivoRelease(void *yo) { return Release(desde_archivo(yo)); }

static HRESULT Save(void *yo, const wchar16 *archivo, int recordar)
{
    (void)recordar;
    Enlace *e = desde_archivo(yo);
    if (!archivo) return E_FAIL;
    char *ruta = a_utf8(archivo);
    FILE *f = fopen(ruta, "w");
    free(ruta);
    if (!f) return E_FAIL;
    for (int i = 0; i < VALORES; i++)
        if (e->valores[i]) fprintf(f, "%s=%s\n", NOMBRES[i], e->valores[i]);
    return fclose(f) == 0 ? S_OK : E_FAIL;
}

/* IShellLinkW, in the order that Programa.cs declares its methods. */
static void *const VT_ENLACE[] = {
    QueryInterface, AddRef, Release,
    NoImplementado, NoImplementado, NoImplementado, NoImplementado, /* GetPath GetIDList SetIDList GetDescription */
    SetDescription, NoImplementado, SetWorkingDirectory, NoImplementado, /* GetWorkingDirectory GetArguments */
    NoImplementado, NoImplementado, NoImplementado, NoImplementado, /* SetArguments GetHotkey SetHotkey GetShowCmd */
    SetShowCmd, NoImplementado, NoImplementado, NoImplementado, /* GetIconLocation SetIconLocation SetRelativePath */
    NoImplementado, SetPath, /* Resolve */
};

/* IPersistFile: GetClassID, IsDirty, Load, Save, SaveCompleted, GetCurFile after IUnknown. */
static void *const VT_ARCHIVO[] = {
    ArchivoQueryInterface, ArchivoAddRef, ArchivoRelease,
    NoImplementado, NoImplementado, NoImplementado, Save, NoImplementado, NoImplementado,
};

HRESULT CoCreateInstance(const GUID *clase, void *exterior, uint32_t contexto, const GUID *iid, void **sale)
{
    (void)exterior;
    (void)contexto;
    if (!sale) return E_POINTER;
    *sale = NULL;
    if (memcmp(clase, &CLSID_ShellLink, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    Enlace *e = calloc(1, sizeof(Enlace));
    e->enlace = VT_ENLACE;
    e->archivo = VT_ARCHIVO;
    HRESULT r = QueryInterface(e, iid, sale);
    if (r != S_OK) free(e);
    return r;
}
