/* Stand-in for Windows' kernel32 (not Windows): the two calls that NativeMethods makes, on
 * dlopen/dlsym. Mono reaches it through the dllmap in KeyShot11SwAddIn.dll.config. */
#include <dlfcn.h>

__attribute__((visibility("default"))) void *LoadLibrary(const char *path)
{
    return dlopen(path, RTLD_NOW);
}

__attribute__((visibility("default"))) void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}
