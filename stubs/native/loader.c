/*
 * Stand-in for the Windows loader (kernel32.dll): LoadLibraryA, GetProcAddress and FreeLibrary
 * over dlopen, dlsym and dlclose, so that the plug-in's LvPluginMethods can load LV plug-in
 * DLLs under Mono, which reaches this library through the dllmap in the plug-in's .dll.config.
 */
#include <dlfcn.h>
#include <stddef.h>

void *LoadLibraryA(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *module, const char *procName)
{
    return module == NULL ? NULL : dlsym(module, procName);
}

int FreeLibrary(void *module)
{
    return module != NULL && dlclose(module) == 0;
}
