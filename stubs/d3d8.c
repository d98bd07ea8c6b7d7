/*
 * Stand-in for the Direct3D 8 runtime, d3d8.dll, built as libd3d8.so so that D3D8Probe runs here.
 * There is no device behind it: its adapters come from the setting D3D8_ADAPTERS, descriptions
 * separated by ';', each followed by "=hal" when that adapter has a HAL device. Without the
 * setting, Direct3DCreate8 fails as on a machine with no Direct3D 8 driver. The root object fills
 * only the vtable slots that the probe calls.
 */
#include <stdlib.h>
#include <string.h>

#define D3DERR_NOTAVAILABLE ((int)0x8876086A)
#define D3DERR_INVALIDCALL ((int)0x8876086C)

typedef struct Adapter
{
    char description[512];
    int hal;
} Adapter;

typedef struct Direct3D8
{
    void **vtable;
    unsigned count;
    Adapter *adapters;
} Direct3D8;

static unsigned Release(Direct3D8 *self)
{
    free(self->adapters);
    free(self);
    return 0;
}

static unsigned GetAdapterCount(Direct3D8 *self)
{
    return self->count;
}

/* The description goes after the 512 bytes of Driver in D3DADAPTER_IDENTIFIER8. */
static int GetAdapterIdentifier(Direct3D8 *self, unsigned adapter, unsigned flags, char *identifier)
{
    if (adapter >= self->count) return D3DERR_INVALIDCALL;
    strcpy(identifier + 512, self->adapters[adapter].description);
    return 0;
}

/* Device type 1 is D3DDEVTYPE_HAL. */
static int GetDeviceCaps(Direct3D8 *self, unsigned adapter, unsigned type, void *caps)
{
    if (adapter >= self->count) return D3DERR_INVALIDCALL;
    return type == 1 && self->adapters[adapter].hal ? 0 : D3DERR_NOTAVAILABLE;
}

static void *vtable[14] = {
    [2] = Release, [4] = GetAdapterCount, [5] = GetAdapterIdentifier, [13] = GetDeviceCaps
};

void *Direct3DCreate8(unsigned sdk)
{
    const char *setting = getenv("D3D8_ADAPTERS");
    if (sdk != 220 || !setting) return 0;
    Direct3D8 *d3d = calloc(1, sizeof *d3d);
    char *list = strdup(setting), *entry;
    d3d->vtable = vtable;
    /* Each adapter takes at least one character and its separator. */
    d3d->adapters = calloc(strlen(list) / 2 + 1, sizeof *d3d->adapters);
    for (entry = strtok(list, ";"); entry; entry = strtok(0, ";"))
    {
        Adapter *adapter = &d3d->adapters[d3d->count++];
        size_t length = strlen(entry);
        adapter->hal = length >= 4 && strcmp(entry + length - 4, "=hal") == 0;
        if (adapter->hal) entry[length - 4] = 0;
        strncpy(adapter->description, entry, sizeof adapter->description - 1);
    }
    free(list);
    return d3d;
}
