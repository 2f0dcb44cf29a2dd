/*
 * Stand-in for the Windows kernel32 calls that TortaRa.Http's SharedDll makes (LoadLibrary,
 * GetProcAddress, FreeLibrary, GetLastError), written over dlopen/dlsym/dlclose so that
 * SharedDll runs unchanged under Mono. Built by the TortaRa.Http build as libkernel32.so.
 * It is not Windows' kernel32.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>

#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127

static int lastError;

/* A bare file name is looked for in this library's own folder, the application folder that
   Windows searches first. */
void *LoadLibrary(const char *fileName)
{
    char path[PATH_MAX];
    Dl_info self;
    const char *slash = NULL;
    void *handle;

    if (strchr(fileName, '/') == NULL && dladdr((void *)LoadLibrary, &self) && self.dli_fname != NULL)
        slash = strrchr(self.dli_fname, '/');
    if (slash != NULL)
        snprintf(path, sizeof path, "%.*s/%s", (int)(slash - self.dli_fname), self.dli_fname, fileName);
    else
        snprintf(path, sizeof path, "%s", fileName);

    handle = dlopen(path, RTLD_NOW);
    lastError = handle == NULL ? ERROR_MOD_NOT_FOUND : 0;
    return handle;
}

void *GetProcAddress(void *module, const char *procedureName)
{
    void *address = dlsym(module, procedureName);
    lastError = address == NULL ? ERROR_PROC_NOT_FOUND : 0;
    return address;
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}

int GetLastError(void)
{
    return lastError;
}
