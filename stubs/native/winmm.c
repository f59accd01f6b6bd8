/*
 * Stand-in for Windows winmm MCI (mciSendString) under Mono on Linux; not
 * Windows. It plays no sound: it stands for the sound device and records what
 * would have been played. Mono loads it as libwinmm.so for DllImport("winmm.dll")
 * in src/QuaviTra/Engine.cs. The strings arrive as UTF-16 (CharSet.Unicode), and
 * Mono probes "mciSendStringW" before "mciSendString", so both names are exported.
 *
 * Engine.PlayMp3 sends exactly three commands, for one alias:
 *   close <alias>                                  0, or 263 (unknown alias)
 *   open "<file>" type mpegvideo alias <alias>     0, or 275 (file not found)
 *   play <alias>                                   0, or 263 (unknown alias)
 * Anything else gives 261 (unrecognized command).
 *
 * Each command is recorded as one line in $QUAVITRA_MCI_LOG (stderr when unset):
 *   winmm: open rc=0 alias=zdbmp3 file="/tmp/a.mp3"
 *   winmm: play rc=0 alias=zdbmp3 bytes=5120 file="/tmp/a.mp3"
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define EXPORT __attribute__((visibility("default")))
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_FILE_NOT_FOUND 275

/* The one open device: its alias ("" when none), file and size. */
static char alias[256], file[4096];
static long long size;

static uint32_t record(uint32_t rc, const char *verb, const char *fmt, ...)
{
    const char *log = getenv("QUAVITRA_MCI_LOG");
    FILE *f = log && *log ? fopen(log, "a") : NULL, *out = f ? f : stderr;
    va_list ap;
    va_start(ap, fmt);
    fprintf(out, "winmm: %s rc=%u ", verb, rc);
    vfprintf(out, fmt, ap);
    fputc('\n', out);
    va_end(ap);
    if (f) fclose(f);
    return rc;
}

static uint32_t run(const char *cmd)
{
    char name[256], path[4096];
    struct stat st;
    if (sscanf(cmd, "close %255s", name) == 1) {
        if (strcmp(name, alias) != 0) return record(MCIERR_INVALID_DEVICE_NAME, "close", "alias=%s", name);
        alias[0] = '\0';
        return record(0, "close", "alias=%s", name);
    }
    if (sscanf(cmd, "open \"%4095[^\"]\" type mpegvideo alias %255s", path, name) == 2) {
        if (stat(path, &st) != 0) return record(MCIERR_FILE_NOT_FOUND, "open", "alias=%s file=\"%s\"", name, path);
        strcpy(alias, name);
        strcpy(file, path);
        size = (long long)st.st_size;
        return record(0, "open", "alias=%s file=\"%s\"", name, path);
    }
    if (sscanf(cmd, "play %255s", name) == 1) {
        if (strcmp(name, alias) != 0) return record(MCIERR_INVALID_DEVICE_NAME, "play", "alias=%s", name);
        return record(0, "play", "alias=%s bytes=%lld file=\"%s\"", name, size, file);
    }
    return record(MCIERR_UNRECOGNIZED_COMMAND, "error", "cmd=\"%s\"", cmd);
}

EXPORT uint32_t mciSendStringW(const uint16_t *command, uint16_t *ret, uint32_t retLen, void *hwnd)
{
    (void)ret; (void)retLen; (void)hwnd;
    /* UTF-16 to UTF-8; paths and commands stay in the Basic Multilingual Plane. */
    char cmd[8192];
    size_t n = 0;
    for (; *command && n + 4 < sizeof cmd; command++) {
        unsigned c = *command;
        if (c < 0x80) {
            cmd[n++] = (char)c;
        } else if (c < 0x800) {
            cmd[n++] = (char)(0xC0 | c >> 6);
            cmd[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            cmd[n++] = (char)(0xE0 | c >> 12);
            cmd[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            cmd[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    cmd[n] = '\0';
    return run(cmd);
}

EXPORT uint32_t mciSendString(const uint16_t *command, uint16_t *ret, uint32_t retLen, void *hwnd)
    __attribute__((alias("mciSendStringW")));
