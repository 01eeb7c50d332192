/* Stand-in for Windows' kernel32.dll on Linux: only the two members VMWrapper calls, over dlopen. */
#include <dlfcn.h>

void *LoadLibrary(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
