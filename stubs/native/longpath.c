/* Stand-in for kernel32.dll GetLongPathNameW, for running the employee client under Mono on Linux
 * (UiPendingJournal calls it). Linux has no 8.3 short names, so the long form of an existing path
 * is the path as given; links are not resolved, as GetLongPathName does not resolve them, so the
 * caller's own reparse-point check still sees them. Return values follow Windows: the length
 * without the terminator when it fits, the size needed with the terminator when the buffer is too
 * small, and 0 with the Win32 error code in errno (read by Mono's SetLastError marshalling) when
 * the path cannot be found. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87

uint32_t GetLongPathNameW(const uint16_t *short_path, uint16_t *long_path, uint32_t size)
{
    size_t n = 0, at = 0;
    if (!short_path) { errno = ERROR_INVALID_PARAMETER; return 0; }
    while (short_path[n]) n++;
    /* The file system takes UTF-8: at most 3 bytes per UTF-16 unit. */
    unsigned char *name = malloc(3 * n + 1);
    if (!name) { errno = ERROR_NOT_ENOUGH_MEMORY; return 0; }
    for (size_t i = 0; i < n; i++) {
        uint32_t c = short_path[i];
        if (c >= 0xd800 && c < 0xdc00 && short_path[i + 1] >= 0xdc00 && short_path[i + 1] < 0xe000)
            c = 0x10000 + ((c - 0xd800) << 10) + (short_path[++i] - 0xdc00);
        if (c < 0x80) name[at++] = c;
        else if (c < 0x800) { name[at++] = 0xc0 | c >> 6; name[at++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { name[at++] = 0xe0 | c >> 12; name[at++] = 0x80 | (c >> 6 & 63); name[at++] = 0x80 | (c & 63); }
        else { name[at++] = 0xf0 | c >> 18; name[at++] = 0x80 | (c >> 12 & 63); name[at++] = 0x80 | (c >> 6 & 63); name[at++] = 0x80 | (c & 63); }
    }
    name[at] = 0;
    struct stat status;
    int missing = lstat((char *)name, &status) != 0 ? errno : 0;
    free(name);
    if (missing) {
        errno = missing == EACCES ? ERROR_ACCESS_DENIED : missing == ENOTDIR ? ERROR_PATH_NOT_FOUND : ERROR_FILE_NOT_FOUND;
        return 0;
    }
    if (!long_path || size <= n) return n + 1;
    memcpy(long_path, short_path, n * sizeof(uint16_t));
    long_path[n] = 0;
    return n;
}
