/* Stand-in for the Windows shell's ShellLink COM object, found by Mono as "ole32.dll"
 * (build it as libole32.dll.so and put its folder on LD_LIBRARY_PATH). Not the real shell:
 * its shortcut is a plain text file whose content is the target path, not the .lnk format.
 * Only what Ochirish calls: CoCreateInstance, IShellLinkW.GetPath and IPersistFile.Load. */
#include <iconv.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
static const GUID CLSID_ShellLink = { 0x00021401, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IUnknown = { 0x00000000, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IShellLinkW = { 0x000214F9, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IPersistFile = { 0x0000010B, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

typedef struct {
    void **lnk;        /* IShellLinkW (and IUnknown) */
    void **pf;         /* IPersistFile */
    int sanoq;         /* reference count */
    char nishon[4096]; /* target path, UTF-8 */
} Yorliq;

#define PF(t) ((Yorliq *)((char *)(t) - offsetof(Yorliq, pf)))

/* Converts between UTF-8 and UTF-16 (LPWStr); stops where the output is full. */
static size_t aylantir(const char *dan, const char *ga, char *kir, size_t kn, char *chiq, size_t cn)
{
    iconv_t cd = iconv_open(ga, dan);
    size_t qoldi = cn;
    if (cd == (iconv_t)-1) return 0;
    iconv(cd, &kir, &kn, &chiq, &qoldi);
    iconv_close(cd);
    return cn - qoldi;
}

static HRESULT QueryInterface(Yorliq *o, const GUID *iid, void **ppv)
{
    if (!ppv) return E_POINTER;
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IShellLinkW, sizeof(GUID)))
        *ppv = &o->lnk;
    else if (!memcmp(iid, &IID_IPersistFile, sizeof(GUID)))
        *ppv = &o->pf;
    else { *ppv = NULL; return E_NOINTERFACE; }
    o->sanoq++;
    return S_OK;
}
static uint32_t AddRef(Yorliq *o) { return ++o->sanoq; }
static uint32_t Release(Yorliq *o)
{
    int n = --o->sanoq;
    if (n == 0) free(o);
    return n;
}

static HRESULT GetPath(Yorliq *o, uint16_t *pszFile, int cch, void *pfd, int fFlags)
{
    size_t n;
    if (!pszFile || cch <= 0) return E_POINTER;
    n = aylantir("UTF-8", "UTF-16LE", o->nishon, strlen(o->nishon), (char *)pszFile, (size_t)(cch - 1) * 2);
    pszFile[n / 2] = 0;
    return S_OK;
}

static HRESULT pfQueryInterface(void *t, const GUID *iid, void **ppv) { return QueryInterface(PF(t), iid, ppv); }
static uint32_t pfAddRef(void *t) { return AddRef(PF(t)); }
static uint32_t pfRelease(void *t) { return Release(PF(t)); }

static HRESULT Load(void *t, uint16_t *pszFileName, uint32_t dwMode)
{
    Yorliq *o = PF(t);
    char yol[4096];
    size_t n = 0, m;
    FILE *f;
    while (pszFileName[n]) n++;
    m = aylantir("UTF-16LE", "UTF-8", (char *)pszFileName, n * 2, yol, sizeof(yol) - 1);
    yol[m] = 0;
    if (!(f = fopen(yol, "rb"))) return E_FAIL;
    n = fread(o->nishon, 1, sizeof(o->nishon) - 1, f);
    fclose(f);
    while (n > 0 && (o->nishon[n - 1] == '\n' || o->nishon[n - 1] == '\r')) n--;
    o->nishon[n] = 0;
    return S_OK;
}

static void *lnkJadval[] = { QueryInterface, AddRef, Release, GetPath };
static void *pfJadval[] = { pfQueryInterface, pfAddRef, pfRelease, NULL, NULL, Load };

HRESULT CoCreateInstance(const GUID *rclsid, void *pUnkOuter, uint32_t dwClsContext, const GUID *riid, void **ppv)
{
    Yorliq *o;
    HRESULT hr;
    if (!ppv) return E_POINTER;
    *ppv = NULL;
    if (memcmp(rclsid, &CLSID_ShellLink, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    if (pUnkOuter) return CLASS_E_NOAGGREGATION;
    if (!(o = calloc(1, sizeof(Yorliq)))) return E_FAIL;
    o->lnk = lnkJadval;
    o->pf = pfJadval;
    o->sanoq = 1;
    hr = QueryInterface(o, riid, ppv);
    Release(o);
    return hr;
}
