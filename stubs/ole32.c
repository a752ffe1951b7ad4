/*
 * Stand-in for the licensing component (a Windows COM DLL) and for ole32's CoCreateInstance,
 * built as libole32.so so that Mono finds it on LD_LIBRARY_PATH when DeactivateApplication does
 * `new LicenseFactoryClass()` or `new LicenseUIClass()`. It is not the product's component: the
 * licence server it stands for always refuses, so Show only reports what it was asked to show and
 * that the deactivation was refused.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

#define S_OK                0
#define E_NOINTERFACE       ((HRESULT)0x80004002)
#define E_POINTER           ((HRESULT)0x80004003)
#define E_INVALIDARG        ((HRESULT)0x80070057)
#define E_OUTOFMEMORY       ((HRESULT)0x8007000E)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

/* IIDs and CLSIDs as the program's interop declarations give them. */
static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_ILicense = {0xE8092DA7, 0xD21D, 0x4813, {0xA9, 0x6D, 0xBB, 0x52, 0xC1, 0xA9, 0x57, 0xE0}};
static const GUID IID_ILicenseFactory = {0x6D05E4DF, 0xA0DF, 0x4F49, {0xAA, 0x5D, 0x10, 0x69, 0x26, 0x94, 0x69, 0x58}};
static const GUID IID_ILicenseUI2 = {0x31E92DD9, 0x8DE6, 0x4644, {0xB6, 0xD5, 0x7F, 0xB9, 0x7C, 0xCF, 0xAE, 0x92}};
static const GUID CLSID_LicenseFactoryClass = {0xF5AF5C21, 0xEF27, 0x4290, {0x95, 0x9F, 0xDD, 0x36, 0x7B, 0x9D, 0x29, 0xAF}};
static const GUID CLSID_LicenseUIClass = {0x7FF86C9C, 0xA218, 0x4B3C, {0xAC, 0x23, 0x4A, 0x6C, 0x25, 0x4F, 0x8A, 0xC2}};

/* Every object starts with its vtable, then what all objects share, then its own data. */
typedef struct Object Object;
typedef struct {
    HRESULT (*QueryInterface)(Object *self, const GUID *iid, void **out);
    uint32_t (*AddRef)(Object *self);
    uint32_t (*Release)(Object *self);
    void *method;   /* OpenLicense or Show: the one member after IUnknown's three */
} VTable;

struct Object {
    const VTable *vtable;
    const GUID *iid;           /* the interface it answers besides IUnknown */
    uint32_t references;
    char productName[256];     /* licence objects only */
    GUID licenseGuid;
};

static HRESULT QueryInterface(Object *self, const GUID *iid, void **out)
{
    if (out == NULL)
        return E_POINTER;
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) != 0 && memcmp(iid, self->iid, sizeof(GUID)) != 0) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    self->vtable->AddRef(self);
    *out = self;
    return S_OK;
}

static uint32_t AddRef(Object *self)
{
    return __sync_add_and_fetch(&self->references, 1);
}

static uint32_t Release(Object *self)
{
    uint32_t references = __sync_sub_and_fetch(&self->references, 1);
    if (references == 0)
        free(self);
    return references;
}

static HRESULT OpenLicense(Object *self, const uint16_t *productName, const GUID *licenseGuid, Object **license);
static HRESULT Show(Object *self, void *hwndOwner, Object *license, int32_t startPage);

static const VTable factoryVTable = {QueryInterface, AddRef, Release, (void *)OpenLicense};
static const VTable licenseVTable = {QueryInterface, AddRef, Release, NULL};
static const VTable licenseUIVTable = {QueryInterface, AddRef, Release, (void *)Show};

static Object *NewObject(const VTable *vtable, const GUID *iid)
{
    Object *object = calloc(1, sizeof(Object));
    if (object != NULL) {
        object->vtable = vtable;
        object->iid = iid;
        object->references = 1;
    }
    return object;
}

/* ILicenseFactory::OpenLicense: a new licence holding the product name and GUID. */
static HRESULT OpenLicense(Object *self, const uint16_t *productName, const GUID *licenseGuid, Object **license)
{
    (void)self;
    if (productName == NULL || licenseGuid == NULL || license == NULL)
        return E_POINTER;
    Object *result = NewObject(&licenseVTable, &IID_ILicense);
    if (result == NULL)
        return E_OUTOFMEMORY;
    /* UTF-16 from the marshaller to UTF-8 for printing. */
    size_t length = 0;
    for (; *productName != 0 && length + 3 < sizeof(result->productName); productName++) {
        uint16_t c = *productName;
        if (c < 0x80) {
            result->productName[length++] = (char)c;
        } else if (c < 0x800) {
            result->productName[length++] = (char)(0xC0 | (c >> 6));
            result->productName[length++] = (char)(0x80 | (c & 0x3F));
        } else {
            result->productName[length++] = (char)(0xE0 | (c >> 12));
            result->productName[length++] = (char)(0x80 | ((c >> 6) & 0x3F));
            result->productName[length++] = (char)(0x80 | (c & 0x3F));
        }
    }
    result->licenseGuid = *licenseGuid;
    *license = result;
    return S_OK;
}

/* ILicenseUI2::Show: names the page and the licence, then reports the server's refusal. */
static HRESULT Show(Object *self, void *hwndOwner, Object *license, int32_t startPage)
{
    (void)self;
    (void)hwndOwner;
    if (license == NULL || license->vtable != &licenseVTable)
        return E_INVALIDARG;
    const GUID *g = &license->licenseGuid;
    printf("LicenseUI: page %d for licence \"%s\" {%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X}\n",
        startPage, license->productName, g->Data1, g->Data2, g->Data3, g->Data4[0], g->Data4[1],
        g->Data4[2], g->Data4[3], g->Data4[4], g->Data4[5], g->Data4[6], g->Data4[7]);
    printf("LicenseUI: deactivation refused: the licence server refused the request\n");
    fflush(stdout);
    return S_OK;
}

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    (void)outer;
    (void)context;
    if (out == NULL)
        return E_POINTER;
    *out = NULL;
    Object *object;
    if (memcmp(clsid, &CLSID_LicenseFactoryClass, sizeof(GUID)) == 0)
        object = NewObject(&factoryVTable, &IID_ILicenseFactory);
    else if (memcmp(clsid, &CLSID_LicenseUIClass, sizeof(GUID)) == 0)
        object = NewObject(&licenseUIVTable, &IID_ILicenseUI2);
    else
        return REGDB_E_CLASSNOTREG;
    if (object == NULL)
        return E_OUTOFMEMORY;
    HRESULT result = QueryInterface(object, iid, out);
    Release(object);
    return result;
}
