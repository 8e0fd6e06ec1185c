/* Stand-in for the Windows credential manager (advapi32.dll CredReadW, CredWriteW, CredDeleteW,
 * CredFree), for running the employee client under Mono on Linux. Only what
 * BusinessCredentialVault calls is served.
 *
 * Credentials are kept per user in $XDG_DATA_HOME/engineering-credentials/credentials (default
 * ~/.local/share/engineering-credentials/credentials), folder mode 0700, file mode 0600, one line
 * per target and type:
 *   type persist lastWrittenLow lastWrittenHigh target comment userName blob
 * Each of the last four fields is "-" when absent, else "=" and lowercase hex: strings as UTF-16
 * code units, 4 digits each, no terminator; the blob as bytes, 2 digits each.
 *
 * Failures return FALSE with the Win32 error code in errno, where Mono's SetLastError marshalling
 * reads the last error on Linux. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_FLAGS 1004
#define ERROR_NOT_FOUND 1168
#define ERROR_NO_SUCH_LOGON_SESSION 1312

typedef struct { uint32_t low, high; } filetime;

/* CREDENTIALW, in the field order and native alignment of the client's Credential struct. */
typedef struct {
    uint32_t Flags, Type;
    uint16_t *TargetName, *Comment;
    filetime LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias, *UserName;
} credential;

static int fail(int code)
{
    errno = code;
    return 0;
}

static size_t wide_length(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

/* Opens (creating as needed) the store folder, locks it, and names the store file in it. Returns
 * the locked folder descriptor, or -1. */
static int open_store(char *file, size_t size, int lock)
{
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    char dir[4096];
    int fd;
    if (data && *data) snprintf(dir, sizeof dir, "%s/engineering-credentials", data);
    else if (home && *home) snprintf(dir, sizeof dir, "%s/.local/share/engineering-credentials", home);
    else return -1;
    for (char *p = dir + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(dir, 0700); *p = '/'; }
    if (mkdir(dir, 0700) != 0 && errno != EEXIST) return -1;
    if ((fd = open(dir, O_RDONLY | O_DIRECTORY)) < 0) return -1;
    if (flock(fd, lock) != 0) { close(fd); return -1; }
    snprintf(file, size, "%s/credentials", dir);
    return fd;
}

/* Splits a store line into its four numbers and four fields. */
static int parse(char *line, unsigned long number[4], char *field[4])
{
    char *save = NULL, *token = strtok_r(line, " \n", &save);
    for (int i = 0; i < 8; i++, token = strtok_r(NULL, " \n", &save)) {
        if (!token) return -1;
        if (i < 4) number[i] = strtoul(token, NULL, 10);
        else field[i - 4] = token;
    }
    return 0;
}

/* Number of items a field holds, at `width` hex digits each. */
static size_t field_count(const char *field, size_t width)
{
    return field[0] == '=' ? (strlen(field) - 1) / width : 0;
}

static unsigned hex_value(const char *p, size_t width)
{
    unsigned v = 0;
    while (width--) {
        char c = *p++;
        v = v * 16 + (c <= '9' ? c - '0' : (c | 32) - 'a' + 10);
    }
    return v;
}

static unsigned fold(unsigned c)
{
    return c >= 'a' && c <= 'z' ? c - 32 : c;
}

/* Target names match without regard to ASCII case, as Windows matches them. */
static int same_target(const char *field, const uint16_t *target)
{
    size_t n = field_count(field, 4);
    if (field[0] != '=' || n != wide_length(target)) return 0;
    for (size_t i = 0; i < n; i++)
        if (fold(hex_value(field + 1 + 4 * i, 4)) != fold(target[i])) return 0;
    return 1;
}

static int line_matches(const char *line, uint32_t type, const uint16_t *target)
{
    unsigned long number[4];
    char *field[4], *copy = strdup(line);
    int match = copy && !parse(copy, number, field) && number[0] == type && same_target(field[0], target);
    free(copy);
    return match;
}

static void put_wide(FILE *out, const uint16_t *s)
{
    if (!s) { fputs(" -", out); return; }
    fputs(" =", out);
    while (*s) fprintf(out, "%04x", *s++);
}

static void put_record(FILE *out, const credential *c)
{
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    /* FILETIME counts 100 ns intervals from 1601-01-01 UTC. */
    uint64_t written = ((uint64_t)now.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)now.tv_nsec / 100;
    fprintf(out, "%u %u %u %u", c->Type, c->Persist, (uint32_t)written, (uint32_t)(written >> 32));
    put_wide(out, c->TargetName);
    put_wide(out, c->Comment);
    put_wide(out, c->UserName);
    if (!c->CredentialBlobSize) fputs(" -", out);
    else {
        fputs(" =", out);
        for (uint32_t i = 0; i < c->CredentialBlobSize; i++) fprintf(out, "%02x", c->CredentialBlob[i]);
    }
    fputc('\n', out);
}

/* Copies the store without the record for (type, target), adds `replacement` when given, and puts
 * the copy in place. Returns 1 when a record was dropped, 0 when there was none, -1 on failure. */
static int rewrite(const uint16_t *target, uint32_t type, const credential *replacement)
{
    char file[4200], temp[4300], *line = NULL;
    size_t capacity = 0;
    int found = 0, lock = open_store(file, sizeof file, LOCK_EX), fd;
    FILE *in, *out;
    if (lock < 0) return -1;
    snprintf(temp, sizeof temp, "%s.%d.tmp", file, (int)getpid());
    if ((fd = open(temp, O_WRONLY | O_CREAT | O_TRUNC, 0600)) < 0 || !(out = fdopen(fd, "w"))) {
        if (fd >= 0) { close(fd); unlink(temp); }
        close(lock);
        return -1;
    }
    if (!(in = fopen(file, "r")) && errno != ENOENT) {
        fclose(out);
        unlink(temp);
        close(lock);
        return -1;
    }
    if (in) {
        while (getline(&line, &capacity, in) > 0) {
            if (line_matches(line, type, target)) found = 1;
            else fputs(line, out);
        }
        free(line);
        fclose(in);
    }
    if (replacement) put_record(out, replacement);
    int failed = ferror(out);
    failed |= fclose(out) != 0;
    failed = failed || rename(temp, file) != 0;
    if (failed) unlink(temp);
    close(lock);
    return failed ? -1 : found;
}

/* One allocation holds the credential, its strings and its blob, so CredFree releases it all. */
static credential *build(unsigned long number[4], char *field[4])
{
    size_t units[3], bytes = field_count(field[3], 2), total = sizeof(credential) + bytes;
    for (int i = 0; i < 3; i++) total += ((units[i] = field_count(field[i], 4)) + 1) * sizeof(uint16_t);
    credential *c = calloc(1, total);
    if (!c) return NULL;
    uint16_t *text = (uint16_t *)(c + 1), *strings[3];
    for (int i = 0; i < 3; i++) {
        strings[i] = field[i][0] == '=' ? text : NULL;
        for (size_t j = 0; j < units[i]; j++) text[j] = hex_value(field[i] + 1 + 4 * j, 4);
        text += units[i] + 1;
    }
    uint8_t *blob = (uint8_t *)text;
    for (size_t j = 0; j < bytes; j++) blob[j] = hex_value(field[3] + 1 + 2 * j, 2);
    c->Type = number[0];
    c->Persist = number[1];
    c->LastWritten.low = number[2];
    c->LastWritten.high = number[3];
    c->TargetName = strings[0];
    c->Comment = strings[1];
    c->UserName = strings[2];
    c->CredentialBlobSize = bytes;
    c->CredentialBlob = bytes ? blob : NULL;
    return c;
}

int CredReadW(const uint16_t *target, uint32_t type, uint32_t flags, credential **credential_out)
{
    char file[4200], *line = NULL;
    size_t capacity = 0;
    int error = ERROR_NOT_FOUND, lock;
    FILE *in;
    if (!target || !credential_out) return fail(ERROR_INVALID_PARAMETER);
    if (flags) return fail(ERROR_INVALID_FLAGS);
    if ((lock = open_store(file, sizeof file, LOCK_SH)) < 0) return fail(ERROR_NO_SUCH_LOGON_SESSION);
    if (!(in = fopen(file, "r")) && errno != ENOENT) error = ERROR_NO_SUCH_LOGON_SESSION;
    if (in) {
        while (getline(&line, &capacity, in) > 0) {
            unsigned long number[4];
            char *field[4];
            if (parse(line, number, field) || number[0] != type || !same_target(field[0], target)) continue;
            error = (*credential_out = build(number, field)) ? 0 : ERROR_NOT_ENOUGH_MEMORY;
            break;
        }
        free(line);
        fclose(in);
    }
    close(lock);
    return error ? fail(error) : 1;
}

int CredWriteW(const credential *c, uint32_t flags)
{
    if (!c || !c->TargetName || !*c->TargetName || (c->CredentialBlobSize && !c->CredentialBlob))
        return fail(ERROR_INVALID_PARAMETER);
    if (flags) return fail(ERROR_INVALID_FLAGS);
    return rewrite(c->TargetName, c->Type, c) < 0 ? fail(ERROR_NO_SUCH_LOGON_SESSION) : 1;
}

int CredDeleteW(const uint16_t *target, uint32_t type, uint32_t flags)
{
    if (!target) return fail(ERROR_INVALID_PARAMETER);
    if (flags) return fail(ERROR_INVALID_FLAGS);
    int found = rewrite(target, type, NULL);
    return found < 0 ? fail(ERROR_NO_SUCH_LOGON_SESSION) : found ? 1 : fail(ERROR_NOT_FOUND);
}

void CredFree(void *buffer)
{
    free(buffer);
}
