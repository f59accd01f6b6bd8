/*
 * Stand-in for Windows crypt32 DPAPI (CryptProtectData / CryptUnprotectData)
 * under Mono on Linux; not Windows.
 *
 * Mono loads it as libcrypt32.so for DllImport("crypt32.dll") in
 * src/QuaviTra/Dpapi.cs. It gives the same contract the product relies on:
 * data protected by one user can be unprotected only by that same user, and
 * any foreign or altered blob is refused.
 *
 *  - Key: 32 random bytes in a per-user key file, created on first use with
 *    mode 0600:  $QUAVITRA_DPAPI_KEYFILE if set, else $HOME/.quavitra-dpapi.key
 *    (home from the passwd entry when HOME is unset). The file is read on
 *    every call; it must be a regular file of exactly 32 bytes, owned by the
 *    calling user and not readable or writable by group/other, or the call
 *    fails.
 *  - Cipher: AES-256-GCM (OpenSSL libcrypto), fresh random 96-bit IV per blob.
 *    Blob layout: "QVD1" | IV (12 bytes) | tag (16 bytes) | ciphertext.
 *    The 4-byte magic is authenticated as AAD.
 *  - A blob made with another key, a truncated blob or one with any byte
 *    flipped makes CryptUnprotectData return FALSE (0).
 *  - Output buffers (pDataOut->pbData, *ppszDataDescr) come from malloc, so
 *    the kernel32 LocalFree stand-in (free) releases them.
 *  - Description, optional entropy, prompt struct and flags are ignored. The
 *    description is not stored; if ppszDataDescr is non-NULL it receives an
 *    empty UTF-16 string.
 *  - On failure errno is set (Mono reports it as Marshal.GetLastWin32Error
 *    for SetLastError = true).
 *
 * LocalFree: Mono 6.8's stock /etc/mono/config holds
 *     <dllmap dll="i:kernel32.dll"> <dllentry dll="__Internal" .../> ... </dllmap>
 * and because of it Mono looks up every kernel32.dll import (LocalFree too) in
 * "__Internal", i.e. the process's global symbol scope, and never loads
 * libkernel32.so. So when this library is loaded, its constructor loads the
 * companion libkernel32.so (same directory, else the normal search path) with
 * RTLD_GLOBAL, which puts LocalFree in that scope before Dpapi.cs can call it
 * (it only calls LocalFree on a buffer this library returned).
 *
 * DATA_BLOB is { uint32 cbData; BYTE *pbData; } with natural alignment, which
 * matches the C# [StructLayout(Sequential)] { int cbData; IntPtr pbData; }
 * (4 bytes padding before the pointer on 64-bit).
 */
#define _GNU_SOURCE /* dladdr */
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <unistd.h>

#include <openssl/crypto.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

#define EXPORT __attribute__((visibility("default")))

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

typedef struct {
    DWORD cbData;
    unsigned char *pbData;
} DATA_BLOB;

#define KEY_LEN 32
#define IV_LEN 12
#define TAG_LEN 16
#define MAGIC "QVD1"
#define MAGIC_LEN 4
#define HEADER_LEN (MAGIC_LEN + IV_LEN + TAG_LEN)
#define KEY_FILE_NAME ".quavitra-dpapi.key"

static void diag(const char *msg, const char *path)
{
    fprintf(stderr, "crypt32 stand-in: %s: %s\n", msg, path ? path : "");
}

/* Path of the per-user key file; returns 0 on success. */
static int key_path(char *buf, size_t len)
{
    const char *p = getenv("QUAVITRA_DPAPI_KEYFILE");
    if (p && *p) {
        if (strlen(p) >= len) return -1;
        strcpy(buf, p);
        return 0;
    }
    const char *home = getenv("HOME");
    if (!home || !*home) {
        struct passwd *pw = getpwuid(geteuid());
        home = pw ? pw->pw_dir : NULL;
    }
    if (!home || !*home) return -1;
    int n = snprintf(buf, len, "%s/%s", home, KEY_FILE_NAME);
    return (n < 0 || (size_t)n >= len) ? -1 : 0;
}

static int read_full(int fd, unsigned char *buf, size_t n)
{
    size_t got = 0;
    while (got < n) {
        ssize_t r = read(fd, buf + got, n - got);
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) return -1;
        got += (size_t)r;
    }
    return 0;
}

static int write_full(int fd, const unsigned char *buf, size_t n)
{
    size_t put = 0;
    while (put < n) {
        ssize_t w = write(fd, buf + put, n - put);
        if (w < 0 && errno == EINTR) continue;
        if (w <= 0) return -1;
        put += (size_t)w;
    }
    return 0;
}

/* Creates the key file atomically (temp file + link); an existing one wins. */
static int create_key(const char *path)
{
    char tmp[4200];
    unsigned char key[KEY_LEN];
    int n = snprintf(tmp, sizeof tmp, "%s.tmp.%ld", path, (long)getpid());
    if (n < 0 || (size_t)n >= sizeof tmp) return -1;
    unlink(tmp);
    int fd = open(tmp, O_WRONLY | O_CREAT | O_EXCL | O_NOFOLLOW | O_CLOEXEC, 0600);
    if (fd < 0) return -1;
    int ok = RAND_bytes(key, KEY_LEN) == 1 && fchmod(fd, 0600) == 0 &&
             write_full(fd, key, KEY_LEN) == 0 && fsync(fd) == 0;
    OPENSSL_cleanse(key, KEY_LEN);
    if (close(fd) != 0) ok = 0;
    if (ok && link(tmp, path) != 0 && errno != EEXIST) ok = 0;
    int saved = errno;
    unlink(tmp);
    errno = saved;
    return ok ? 0 : -1;
}

/* Loads (creating on first use) this user's key; returns 0 on success. */
static int load_key(unsigned char key[KEY_LEN])
{
    char path[4096];
    if (key_path(path, sizeof path) != 0) {
        diag("cannot determine the key file path (HOME unset)", NULL);
        errno = ENOENT;
        return -1;
    }
    for (int attempt = 0; attempt < 2; attempt++) {
        int fd = open(path, O_RDONLY | O_CLOEXEC);
        if (fd < 0) {
            if (errno == ENOENT && attempt == 0) {
                if (create_key(path) != 0) {
                    int saved = errno;
                    diag("cannot create key file", path);
                    errno = saved;
                    return -1;
                }
                continue;
            }
            int saved = errno;
            diag("cannot open key file", path);
            errno = saved;
            return -1;
        }
        struct stat st;
        const char *bad = NULL;
        if (fstat(fd, &st) != 0) bad = "cannot stat key file";
        else if (!S_ISREG(st.st_mode)) bad = "key file is not a regular file";
        else if (st.st_uid != geteuid()) bad = "key file is owned by another user";
        else if (st.st_mode & 077) bad = "key file is accessible by group/other (needs mode 0600)";
        else if (st.st_size != KEY_LEN) bad = "key file does not hold exactly 32 bytes";
        else if (read_full(fd, key, KEY_LEN) != 0) bad = "cannot read key file";
        close(fd);
        if (bad) {
            diag(bad, path);
            OPENSSL_cleanse(key, KEY_LEN);
            errno = EACCES;
            return -1;
        }
        return 0;
    }
    errno = ENOENT;
    return -1;
}

/* See the header: make kernel32 stand-in's LocalFree visible to Mono's "__Internal" lookup. */
__attribute__((constructor)) static void load_kernel32_stand_in(void)
{
    Dl_info info;
    if (dladdr((void *)&load_kernel32_stand_in, &info) && info.dli_fname) {
        char path[4096];
        const char *slash = strrchr(info.dli_fname, '/');
        if (slash) {
            int n = snprintf(path, sizeof path, "%.*s/libkernel32.so", (int)(slash - info.dli_fname), info.dli_fname);
            if (n > 0 && (size_t)n < sizeof path && dlopen(path, RTLD_NOW | RTLD_GLOBAL)) return;
        }
    }
    if (!dlopen("libkernel32.so", RTLD_NOW | RTLD_GLOBAL))
        fprintf(stderr, "crypt32 stand-in: cannot load libkernel32.so (LocalFree): %s\n", dlerror());
}

static void *xmalloc(size_t n) { return malloc(n ? n : 1); }

EXPORT BOOL CryptProtectData(DATA_BLOB *pDataIn, const WCHAR *szDataDescr,
                             void *pOptionalEntropy, void *pvReserved,
                             void *pPromptStruct, DWORD dwFlags,
                             DATA_BLOB *pDataOut)
{
    (void)szDataDescr; (void)pOptionalEntropy; (void)pvReserved;
    (void)pPromptStruct; (void)dwFlags;
    if (!pDataIn || !pDataOut || (pDataIn->cbData && !pDataIn->pbData)) {
        errno = EINVAL;
        return 0;
    }
    pDataOut->cbData = 0;
    pDataOut->pbData = NULL;
    size_t n = pDataIn->cbData;
    if (n > UINT32_MAX - HEADER_LEN) { errno = EINVAL; return 0; }

    unsigned char key[KEY_LEN];
    if (load_key(key) != 0) return 0;

    unsigned char *out = xmalloc(HEADER_LEN + n);
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int ok = out && ctx;
    int len = 0;
    if (ok) {
        memcpy(out, MAGIC, MAGIC_LEN);
        unsigned char *iv = out + MAGIC_LEN, *tag = iv + IV_LEN, *ct = tag + TAG_LEN;
        ok = RAND_bytes(iv, IV_LEN) == 1 &&
             EVP_EncryptInit_ex(ctx, EVP_aes_256_gcm(), NULL, NULL, NULL) == 1 &&
             EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, IV_LEN, NULL) == 1 &&
             EVP_EncryptInit_ex(ctx, NULL, NULL, key, iv) == 1 &&
             EVP_EncryptUpdate(ctx, NULL, &len, (const unsigned char *)MAGIC, MAGIC_LEN) == 1;
        if (ok && n) ok = EVP_EncryptUpdate(ctx, ct, &len, pDataIn->pbData, (int)n) == 1 && (size_t)len == n;
        if (ok) ok = EVP_EncryptFinal_ex(ctx, ct + n, &len) == 1 && len == 0;
        if (ok) ok = EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, TAG_LEN, tag) == 1;
    }
    OPENSSL_cleanse(key, KEY_LEN);
    EVP_CIPHER_CTX_free(ctx);
    if (!ok) {
        free(out);
        errno = EIO;
        return 0;
    }
    pDataOut->cbData = (DWORD)(HEADER_LEN + n);
    pDataOut->pbData = out;
    return 1;
}

EXPORT BOOL CryptUnprotectData(DATA_BLOB *pDataIn, WCHAR **ppszDataDescr,
                               void *pOptionalEntropy, void *pvReserved,
                               void *pPromptStruct, DWORD dwFlags,
                               DATA_BLOB *pDataOut)
{
    (void)pOptionalEntropy; (void)pvReserved; (void)pPromptStruct; (void)dwFlags;
    if (ppszDataDescr) *ppszDataDescr = NULL;
    if (!pDataIn || !pDataOut || (pDataIn->cbData && !pDataIn->pbData)) {
        errno = EINVAL;
        return 0;
    }
    pDataOut->cbData = 0;
    pDataOut->pbData = NULL;
    const unsigned char *in = pDataIn->pbData;
    size_t total = pDataIn->cbData;
    if (total < HEADER_LEN || memcmp(in, MAGIC, MAGIC_LEN) != 0) {
        errno = EBADMSG;
        return 0;
    }
    size_t n = total - HEADER_LEN;
    const unsigned char *iv = in + MAGIC_LEN, *tag = iv + IV_LEN, *ct = tag + TAG_LEN;

    unsigned char key[KEY_LEN];
    if (load_key(key) != 0) return 0;

    unsigned char *out = xmalloc(n);
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int ok = out && ctx;
    int len = 0;
    if (ok)
        ok = EVP_DecryptInit_ex(ctx, EVP_aes_256_gcm(), NULL, NULL, NULL) == 1 &&
             EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, IV_LEN, NULL) == 1 &&
             EVP_DecryptInit_ex(ctx, NULL, NULL, key, iv) == 1 &&
             EVP_DecryptUpdate(ctx, NULL, &len, (const unsigned char *)MAGIC, MAGIC_LEN) == 1;
    if (ok && n) ok = EVP_DecryptUpdate(ctx, out, &len, ct, (int)n) == 1 && (size_t)len == n;
    if (ok) ok = EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, TAG_LEN, (void *)tag) == 1;
    /* Authentication happens here: wrong key or altered bytes fail. */
    if (ok) ok = EVP_DecryptFinal_ex(ctx, out + n, &len) > 0;
    OPENSSL_cleanse(key, KEY_LEN);
    EVP_CIPHER_CTX_free(ctx);
    if (!ok) {
        if (out) { OPENSSL_cleanse(out, n); free(out); }
        errno = EBADMSG;
        return 0;
    }
    if (ppszDataDescr) {
        WCHAR *d = calloc(1, sizeof(WCHAR));
        if (!d) { OPENSSL_cleanse(out, n); free(out); errno = ENOMEM; return 0; }
        *ppszDataDescr = d;
    }
    pDataOut->cbData = (DWORD)n;
    pDataOut->pbData = out;
    return 1;
}
