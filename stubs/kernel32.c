/*
 * Stand-in for the Windows loader, kernel32, built as libkernel32.so so that D3D8Probe runs under
 * Mono here. It holds only the two calls that the probe makes: LoadLibrary opens a library with
 * dlopen and GetProcAddress is dlsym.
 */
#include <dlfcn.h>
#include <iconv.h>
#include <stdint.h>

/*
 * The path arrives in UTF-16, as the probe's CharSet.Unicode import passes it, and is converted to
 * the UTF-8 that dlopen takes. Returns null when the library can't be opened.
 */
void *LoadLibrary(const uint16_t *path)
{
    char utf8[4096], *from = (char *)path, *to = utf8;
    size_t in = 0, out = sizeof utf8 - 1;
    while (path[in]) in++;
    in *= 2;
    iconv_t utf16 = iconv_open("UTF-8", "UTF-16LE");
    size_t converted = iconv(utf16, &from, &in, &to, &out);
    iconv_close(utf16);
    if (converted == (size_t)-1) return 0;
    *to = 0;
    return dlopen(utf8, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}
