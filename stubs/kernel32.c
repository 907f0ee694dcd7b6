/* Stand-in for the three kernel32.dll calls that src/Com/Lmax/Api/MTDataEx.cs makes, for Mono
 * on Linux (mapped by the dllmap in src/App.config). They hand on to dlopen, dlsym and dlclose.
 * As on Windows, a bare name is looked for first in the program's folder, which is the folder
 * this library was loaded from. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

void *LoadLibrary(const char *name)
{
    Dl_info info;
    char path[4096];
    if (!strchr(name, '/') && dladdr((void *)LoadLibrary, &info) && strrchr(info.dli_fname, '/')) {
        int dir = (int)(strrchr(info.dli_fname, '/') - info.dli_fname);
        snprintf(path, sizeof path, "%.*s/%s", dir, info.dli_fname, name);
        void *h = dlopen(path, RTLD_NOW);
        if (h)
            return h;
    }
    return dlopen(name, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
    return module ? dlsym(module, name) : NULL;
}

int FreeLibrary(void *module)
{
    return module && dlclose(module) == 0;
}
