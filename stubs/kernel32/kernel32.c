/*
 * Stand-in for Windows' kernel32.dll on this machine: only GetShortPathName, which
 * SymbolLoader calls. .NET passes its strings here as UTF-16; a Linux path is its own short
 * path, so the long path is copied as it is. Built by the build as libkernel32.dll.so.
 */
#include <stdint.h>

uint32_t GetShortPathName(const uint16_t *longPath, uint16_t *shortPath, uint32_t size)
{
    uint32_t length = 0;
    if (longPath == 0)
        return 0;
    while (longPath[length] != 0)
        length++;
    if (shortPath == 0 || size <= length)
        return length + 1;
    for (uint32_t i = 0; i <= length; i++)
        shortPath[i] = longPath[i];
    return length;
}
