/*
 * Stand-in for Windows crypt32 DPAPI (CryptProtectData / CryptUnprotectData)
 * under Mono on Linux; not Windows. Mono loads it as libcrypt32.so for
 * DllImport("crypt32.dll") in src/QuaviTra/Dpapi.cs.
 *
 *  - Key: 32 random bytes in $HOME/.quavitra-dpapi.key, created on first use.
 *  - Cipher: AES-256-GCM (OpenSSL), a fresh 12-byte IV per blob.
 *    Blob: IV (12 bytes) | tag (16 bytes) | ciphertext.
 *  - A blob that was altered, or made with another key, is refused (FALSE).
 *  - Output buffers come from malloc; the kernel32 stand-in's LocalFree frees them.
 *  - Description, entropy, prompt and flags are ignored.
 *
 * Mono 6.8's /etc/mono/config maps kernel32.dll to "__Internal" (the process's
 * global symbols), so it never loads libkernel32.so itself. The constructor
 * below loads it from this library's folder (else the search path) with
 * RTLD_GLOBAL, which makes LocalFree visible there.
 */
#define _GNU_SOURCE /* dladdr */
#include <dlfcn.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#include <openssl/evp.h>
#include <openssl/rand.h>

#define EXPORT __attribute__((visibility("default")))
#define KEY_LEN 32
#define IV_LEN 12
#define TAG_LEN 16
#define HEADER_LEN (IV_LEN + TAG_LEN)

typedef struct {
    uint32_t cbData;
    unsigned char *pbData;
} DATA_BLOB;

__attribute__((constructor)) static void load_kernel32_stand_in(void)
{
    Dl_info info;
    char path[4096];
    const char *slash = dladdr((void *)&load_kernel32_stand_in, &info) && info.dli_fname ? strrchr(info.dli_fname, '/') : NULL;
    if (slash) {
        snprintf(path, sizeof path, "%.*s/libkernel32.so", (int)(slash - info.dli_fname), info.dli_fname);
        if (dlopen(path, RTLD_NOW | RTLD_GLOBAL)) return;
    }
    dlopen("libkernel32.so", RTLD_NOW | RTLD_GLOBAL);
}

/* Reads this user's key, creating the key file on first use; returns 1 on success. */
static int load_key(unsigned char key[KEY_LEN])
{
    char path[4096];
    const char *home = getenv("HOME");
    if (!home) return 0;
    snprintf(path, sizeof path, "%s/.quavitra-dpapi.key", home);
    int fd = open(path, O_RDONLY);
    if (fd >= 0) {
        int ok = read(fd, key, KEY_LEN) == KEY_LEN;
        close(fd);
        return ok;
    }
    if (RAND_bytes(key, KEY_LEN) != 1 || (fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600)) < 0) return 0;
    int ok = write(fd, key, KEY_LEN) == KEY_LEN;
    return close(fd) == 0 && ok;
}

/* AES-256-GCM over in[0..n); encrypting fills tag, decrypting checks it. Returns 1 on success. */
static int gcm(int enc, const unsigned char *key, const unsigned char *iv, unsigned char *tag,
               const unsigned char *in, int n, unsigned char *out)
{
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int len, ok = ctx && EVP_CipherInit_ex(ctx, EVP_aes_256_gcm(), NULL, key, iv, enc) == 1 &&
                  (n == 0 || EVP_CipherUpdate(ctx, out, &len, in, n) == 1) &&
                  (enc || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, TAG_LEN, tag) == 1) &&
                  EVP_CipherFinal_ex(ctx, out + n, &len) == 1 &&
                  (!enc || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, TAG_LEN, tag) == 1);
    EVP_CIPHER_CTX_free(ctx);
    return ok;
}

EXPORT int CryptProtectData(DATA_BLOB *in, const uint16_t *descr, void *entropy, void *reserved,
                            void *prompt, uint32_t flags, DATA_BLOB *out)
{
    (void)descr; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    unsigned char key[KEY_LEN];
    unsigned char *blob = malloc(HEADER_LEN + in->cbData + 1);
    if (!blob || !load_key(key) || RAND_bytes(blob, IV_LEN) != 1 ||
        !gcm(1, key, blob, blob + IV_LEN, in->pbData, (int)in->cbData, blob + HEADER_LEN)) {
        free(blob);
        return 0;
    }
    out->cbData = HEADER_LEN + in->cbData;
    out->pbData = blob;
    return 1;
}

EXPORT int CryptUnprotectData(DATA_BLOB *in, uint16_t **descr, void *entropy, void *reserved,
                              void *prompt, uint32_t flags, DATA_BLOB *out)
{
    (void)descr; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    unsigned char key[KEY_LEN];
    if (in->cbData < HEADER_LEN || !load_key(key)) return 0;
    int n = (int)(in->cbData - HEADER_LEN);
    unsigned char *plain = malloc(n + 1);
    if (!plain || !gcm(0, key, in->pbData, in->pbData + IV_LEN, in->pbData + HEADER_LEN, n, plain)) {
        free(plain);
        return 0;
    }
    out->cbData = (uint32_t)n;
    out->pbData = plain;
    return 1;
}
