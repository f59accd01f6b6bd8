/*
 * Stand-in for Windows kernel32 (LocalFree only) under Mono on Linux; not Windows.
 *
 * QuaviTra's Dpapi.cs releases the output buffers of CryptProtectData /
 * CryptUnprotectData with kernel32!LocalFree. The crypt32 stand-in
 * (crypt32.c) allocates those buffers with malloc, so this LocalFree frees
 * them with free() and, like the real one on success, returns NULL.
 *
 * Mono loads it as libkernel32.so for DllImport("kernel32.dll").
 */
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))

EXPORT void *LocalFree(void *hMem)
{
    free(hMem);
    return NULL;
}
