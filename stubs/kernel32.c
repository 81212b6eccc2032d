/* Stand-in for Windows' kernel32.dll: GetShortPathName for Linux, where a path has no 8.3 form.
   Mono sends kernel32.dll calls into its own process, so this is given with LD_PRELOAD. */
#include <string.h>

unsigned int GetShortPathName(const char *longPath, char *shortPath, unsigned int length)
{
    size_t size = strlen(longPath);

    if (size + 1 > length)
        return size + 1;

    memcpy(shortPath, longPath, size + 1);
    return size;
}
