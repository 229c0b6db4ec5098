/* Stand-in for ole32.dll on Linux/Mono 6.8 (COM is not there): a class registry with CoRegisterClassObject
   and CoCreateInstance, enough for ComProxy to create the stand-in scanning server (stubs/ScanServer).
   Built by stubs/ScanServer/ScanServer.csproj: gcc -shared -fPIC -O2 -Wall -Wextra -o libole32.so ole32.c */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint8_t b[16]; } GUID;
typedef struct Unk { void **vtbl; } Unk;                     /* any COM interface pointer */
typedef HRESULT (*QI_t)(Unk *, const GUID *, void **);
typedef uint32_t (*Ref_t)(Unk *);
typedef HRESULT (*Invoke_t)(Unk *, Unk *, int32_t *);        /* ComAsyncInvoke(this, cb, [out,retval]) */
#define CALL(o, slot, T, ...) (((T)(o)->vtbl[slot])((o), __VA_ARGS__))
#define RELEASE(o) (((Ref_t)(o)->vtbl[2])(o))
#define ADDREF(o) (((Ref_t)(o)->vtbl[1])(o))

static const GUID IID_IUnknown = {{0,0,0,0, 0,0, 0,0, 0xC0,0,0,0,0,0,0,0x46}};
/* {56681ea5-27fd-4261-8f60-82a893d726da}, Data1..3 little-endian */
static const GUID IID_IMcComInvoke = {{0xa5,0x1e,0x68,0x56, 0xfd,0x27, 0x61,0x42, 0x8f,0x60,0x82,0xa8,0x93,0xd7,0x26,0xda}};

static struct { GUID clsid; Unk *obj; } reg[16];             /* registered class objects */
static int nreg;

HRESULT CoRegisterClassObject(const GUID *clsid, Unk *obj, uint32_t ctx, uint32_t flags, uint32_t *cookie) {
  (void)ctx; (void)flags;
  if (!clsid || !obj || nreg == 16) return (HRESULT)0x80070057;          /* E_INVALIDARG */
  ADDREF(obj);
  reg[nreg].clsid = *clsid; reg[nreg].obj = obj;
  if (cookie) *cookie = (uint32_t)nreg + 1;
  nreg++;
  return 0;
}

/* The proxy CoCreateInstance hands out: a native object Mono cannot unwrap, so it gets an RCW. */
typedef struct { void **vtbl; uint32_t refs; Unk *inner; } Proxy;
static HRESULT P_QI(Proxy *p, const GUID *iid, void **out) {
  if (memcmp(iid, &IID_IUnknown, 16) && memcmp(iid, &IID_IMcComInvoke, 16)) { *out = NULL; return (HRESULT)0x80004002; }
  __atomic_add_fetch(&p->refs, 1, __ATOMIC_SEQ_CST); *out = p; return 0;
}
static uint32_t P_AddRef(Proxy *p) { return __atomic_add_fetch(&p->refs, 1, __ATOMIC_SEQ_CST); }
static uint32_t P_Release(Proxy *p) {
  uint32_t r = __atomic_sub_fetch(&p->refs, 1, __ATOMIC_SEQ_CST);
  if (r == 0) { RELEASE(p->inner); free(p); }
  return r;
}
static HRESULT P_ComAsyncInvoke(Proxy *p, Unk *cb, int32_t *retval) {   /* forward as is */
  return CALL(p->inner, 3, Invoke_t, cb, retval);
}
static void *proxy_vtbl[] = { (void *)P_QI, (void *)P_AddRef, (void *)P_Release, (void *)P_ComAsyncInvoke };

/* Mono ignores PreserveSig=false on a DllImport: the interface pointer is the return value. */
void *CoCreateInstance(const GUID *clsid, Unk *outer, uint32_t ctx, const GUID *riid) {
  (void)outer; (void)ctx;
  for (int i = 0; i < nreg; i++) {
    Unk *inner = NULL;
    if (memcmp(clsid, &reg[i].clsid, 16)) continue;
    if (memcmp(riid, &IID_IMcComInvoke, 16) && memcmp(riid, &IID_IUnknown, 16)) return NULL;
    /* the registered pointer is Mono's IUnknown-only CCW (3 slots): ask it for IMcComInvoke */
    if (CALL(reg[i].obj, 0, QI_t, &IID_IMcComInvoke, (void **)&inner) != 0 || !inner) return NULL;
    Proxy *p = malloc(sizeof *p);
    p->vtbl = proxy_vtbl; p->refs = 1; p->inner = inner;
    return p;
  }
  return NULL;                                               /* unknown class id */
}

