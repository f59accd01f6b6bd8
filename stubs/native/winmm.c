/*
 * Stand-in for Windows winmm MCI (mciSendString) under Mono on Linux; not
 * Windows. It plays no sound: it stands for the sound device and records
 * what would have been played.
 *
 * Mono loads it as libwinmm.so for DllImport("winmm.dll") in
 * src/QuaviTra/Engine.cs, which declares
 *     int mciSendString(string cmd, StringBuilder ret, int retLen, IntPtr hwnd)
 * with CharSet.Unicode, so the strings arrive as UTF-16 (2-byte units).
 * Mono 6.8 (CharSet.Unicode, no ExactSpelling) probes "mciSendStringW"
 * first, then "mciSendString"; both names are exported (same function).
 *
 * Understood commands (keywords case-insensitive, aliases compared
 * case-insensitively, the file may be "quoted" or bare):
 *   open <file> [type <devtype>] [alias <name>] [wait|notify|shareable]
 *       <file> must exist as a regular file, else 275 MCIERR_FILE_NOT_FOUND.
 *       Without "alias" the file itself is the device name. An alias that
 *       is already open gives 289 MCIERR_DUPLICATE_ALIAS.
 *   play <name> [from N] [to N] [wait|notify|repeat]
 *       Known alias: returns 0 and records the play (file path and size in
 *       bytes). Unknown: 263 MCIERR_INVALID_DEVICE_NAME.
 *   stop <name>      known alias: 0, else 263.
 *   close <name>|all forgets the alias; unknown alias: 263.
 * Anything else: 261 MCIERR_UNRECOGNIZED_COMMAND (259 for an unknown
 * keyword after open). The return buffer, if given, is set to "".
 *
 * Every command is recorded as one line, appended to the file named by the
 * environment variable QUAVITRA_MCI_LOG, or written to stderr when it is
 * unset (or cannot be opened), e.g.
 *   winmm: open rc=0 alias=zdbmp3 type=mpegvideo bytes=5120 file="/tmp/a.mp3"
 *   winmm: play rc=0 alias=zdbmp3 bytes=5120 file="/tmp/a.mp3"
 *   winmm: close rc=263 alias=zdbmp3
 */
#include <ctype.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef uint16_t WCHAR;

#define MCIERR_UNRECOGNIZED_KEYWORD 259
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_OUT_OF_MEMORY 264
#define MCIERR_MISSING_COMMAND_STRING 267
#define MCIERR_MISSING_PARAMETER 273
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_DUPLICATE_ALIAS 289
#define MCIERR_MISSING_DEVICE_NAME 292
#define MCIERR_NO_CLOSING_QUOTE 294

struct device {
    char *alias;
    char *file;
    char *type;
    long long size;
    struct device *next;
};

static struct device *devices;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static unsigned long records; /* lines written so far (under lock) */

/* ---- recording ---------------------------------------------------------- */

static void record(const char *fmt, ...)
{
    char line[8192];
    records++;
    int n = snprintf(line, sizeof line, "winmm: ");
    va_list ap;
    va_start(ap, fmt);
    n += vsnprintf(line + n, sizeof line - (size_t)n - 1, fmt, ap);
    va_end(ap);
    if (n > (int)sizeof line - 2) n = (int)sizeof line - 2;
    line[n++] = '\n';
    line[n] = '\0';

    int fd = -1;
    const char *log = getenv("QUAVITRA_MCI_LOG");
    if (log && *log) fd = open(log, O_WRONLY | O_APPEND | O_CREAT | O_CLOEXEC, 0644);
    ssize_t w = write(fd >= 0 ? fd : STDERR_FILENO, line, (size_t)n); /* one write: atomic append */
    (void)w;
    if (fd >= 0) close(fd);
}

/* ---- strings ------------------------------------------------------------ */

/* UTF-16 (host order, NUL-terminated) to a malloc'ed UTF-8 string. */
static char *utf16_to_utf8(const WCHAR *s)
{
    size_t len = 0;
    while (s[len]) len++;
    char *out = malloc(len * 3 + 1);
    if (!out) return NULL;
    char *p = out;
    for (size_t i = 0; i < len; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < len && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        } else if (c >= 0xD800 && c <= 0xDFFF) {
            c = 0xFFFD; /* lone surrogate */
        }
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = '\0';
    return out;
}

/* Cuts the next token out of *cur (in place). Returns 0 and sets *tok (NULL at
 * the end), or MCIERR_NO_CLOSING_QUOTE. */
static int next_token(char **cur, char **tok)
{
    char *p = *cur;
    while (*p && isspace((unsigned char)*p)) p++;
    if (!*p) { *tok = NULL; *cur = p; return 0; }
    if (*p == '"') {
        char *end = strchr(p + 1, '"');
        if (!end) return MCIERR_NO_CLOSING_QUOTE;
        *end = '\0';
        *tok = p + 1;
        *cur = end + 1;
        return 0;
    }
    *tok = p;
    while (*p && !isspace((unsigned char)*p)) p++;
    if (*p) *p++ = '\0';
    *cur = p;
    return 0;
}

static struct device *find(const char *alias)
{
    for (struct device *d = devices; d; d = d->next)
        if (strcasecmp(d->alias, alias) == 0) return d;
    return NULL;
}

static void drop(struct device *d)
{
    struct device **pp = &devices;
    while (*pp && *pp != d) pp = &(*pp)->next;
    if (*pp) *pp = d->next;
    free(d->alias);
    free(d->file);
    free(d->type);
    free(d);
}

/* ---- commands ----------------------------------------------------------- */

static int cmd_open(char *rest)
{
    char *file, *tok, *alias = NULL, *type = NULL;
    int rc = next_token(&rest, &file);
    if (rc) return rc;
    if (!file || !*file) return MCIERR_MISSING_DEVICE_NAME;
    while ((rc = next_token(&rest, &tok)) == 0 && tok) {
        if (strcasecmp(tok, "alias") == 0 || strcasecmp(tok, "type") == 0) {
            char *val;
            if ((rc = next_token(&rest, &val)) != 0) return rc;
            if (!val || !*val) return MCIERR_MISSING_PARAMETER;
            if (tolower((unsigned char)tok[0]) == 'a') alias = val; else type = val;
        } else if (strcasecmp(tok, "wait") && strcasecmp(tok, "notify") && strcasecmp(tok, "shareable")) {
            return MCIERR_UNRECOGNIZED_KEYWORD;
        }
    }
    if (rc) return rc;
    if (!alias) alias = file;

    struct stat st;
    if (stat(file, &st) != 0 || !S_ISREG(st.st_mode) || access(file, R_OK) != 0) {
        record("open rc=%d alias=%s file=\"%s\" (file not found)", MCIERR_FILE_NOT_FOUND, alias, file);
        return MCIERR_FILE_NOT_FOUND;
    }
    if (find(alias)) {
        record("open rc=%d alias=%s file=\"%s\" (alias already open)", MCIERR_DUPLICATE_ALIAS, alias, file);
        return MCIERR_DUPLICATE_ALIAS;
    }
    struct device *d = calloc(1, sizeof *d);
    if (!d || !(d->alias = strdup(alias)) || !(d->file = strdup(file)) ||
        !(d->type = strdup(type ? type : ""))) {
        if (d) { free(d->alias); free(d->file); free(d); }
        return MCIERR_OUT_OF_MEMORY;
    }
    d->size = (long long)st.st_size;
    d->next = devices;
    devices = d;
    record("open rc=0 alias=%s type=%s bytes=%lld file=\"%s\"", d->alias, *d->type ? d->type : "-", d->size, d->file);
    return 0;
}

static int cmd_on_alias(const char *verb, char *rest)
{
    char *alias;
    int rc = next_token(&rest, &alias);
    if (rc) return rc;
    if (!alias || !*alias) {
        record("%s rc=%d (no device name)", verb, MCIERR_MISSING_DEVICE_NAME);
        return MCIERR_MISSING_DEVICE_NAME;
    }
    if (strcmp(verb, "close") == 0 && strcasecmp(alias, "all") == 0) {
        while (devices) {
            record("close rc=0 alias=%s", devices->alias);
            drop(devices);
        }
        return 0;
    }
    struct device *d = find(alias);
    if (!d) {
        record("%s rc=%d alias=%s (unknown alias)", verb, MCIERR_INVALID_DEVICE_NAME, alias);
        return MCIERR_INVALID_DEVICE_NAME;
    }
    if (strcmp(verb, "play") == 0) {
        /* The file's size now; the size seen at open if it has gone since. */
        struct stat st;
        long long size = stat(d->file, &st) == 0 ? (long long)st.st_size : d->size;
        record("play rc=0 alias=%s bytes=%lld file=\"%s\"", d->alias, size, d->file);
    } else if (strcmp(verb, "close") == 0) {
        record("close rc=0 alias=%s", d->alias);
        drop(d);
    } else {
        record("%s rc=0 alias=%s", verb, d->alias);
    }
    return 0;
}

static int dispatch(char *cmd)
{
    char *rest = cmd, *verb;
    int rc = next_token(&rest, &verb);
    if (rc) return rc;
    if (!verb) return MCIERR_MISSING_COMMAND_STRING;
    if (strcasecmp(verb, "open") == 0) return cmd_open(rest);
    if (strcasecmp(verb, "play") == 0) return cmd_on_alias("play", rest);
    if (strcasecmp(verb, "close") == 0) return cmd_on_alias("close", rest);
    if (strcasecmp(verb, "stop") == 0) return cmd_on_alias("stop", rest);
    return MCIERR_UNRECOGNIZED_COMMAND;
}

EXPORT uint32_t mciSendStringW(const WCHAR *command, WCHAR *ret, uint32_t retLen, void *hwnd)
{
    (void)hwnd;
    if (ret && retLen > 0) ret[0] = 0;
    if (!command) return MCIERR_MISSING_COMMAND_STRING;
    char *cmd = utf16_to_utf8(command);
    if (!cmd) return MCIERR_OUT_OF_MEMORY;
    char *copy = strdup(cmd);
    pthread_mutex_lock(&lock);
    unsigned long before = records;
    int rc = copy ? dispatch(copy) : MCIERR_OUT_OF_MEMORY;
    if (rc != 0 && records == before) /* failures not yet recorded by the command */
        record("error rc=%d cmd=\"%s\"", rc, cmd);
    pthread_mutex_unlock(&lock);
    free(copy);
    free(cmd);
    return (uint32_t)rc;
}

/* Same entry point under the undecorated name (see header). */
EXPORT uint32_t mciSendString(const WCHAR *command, WCHAR *ret, uint32_t retLen, void *hwnd)
    __attribute__((alias("mciSendStringW")));
