/* Stand-in for Windows CNG's bcrypt.dll on Linux (Mono maps bcrypt.dll here through
 * Privovik.exe.config). Only the three calls Shop.Hash makes: an HMAC-SHA1 algorithm handle and
 * PBKDF2 over it, handed to OpenSSL's libcrypto. Returns 0 (STATUS_SUCCESS) or an NTSTATUS error. */
#include <stdint.h>
#include <stdlib.h>
#include <openssl/evp.h>

#define STATUS_SUCCESS 0
#define STATUS_NOT_FOUND ((int)0xC0000225)
#define STATUS_INVALID_PARAMETER ((int)0xC000000D)
#define BCRYPT_ALG_HANDLE_HMAC_FLAG 8u

typedef struct { int hmac; } algorithm;

/* The algorithm name arrives as UTF-16 (CharSet.Unicode). */
static int is_sha1(const uint16_t *name) {
    const char *want = "SHA1";
    int i;
    if (!name) return 0;
    for (i = 0; want[i]; i++) if (name[i] != (uint16_t)want[i]) return 0;
    return name[i] == 0;
}

int BCryptOpenAlgorithmProvider(void **handle, const uint16_t *alg, const uint16_t *impl, uint32_t flags) {
    algorithm *a;
    (void)impl;
    if (!handle) return STATUS_INVALID_PARAMETER;
    *handle = NULL;
    if (!is_sha1(alg)) return STATUS_NOT_FOUND;
    a = malloc(sizeof *a);
    if (!a) return STATUS_INVALID_PARAMETER;
    a->hmac = (flags & BCRYPT_ALG_HANDLE_HMAC_FLAG) != 0;
    *handle = a;
    return STATUS_SUCCESS;
}

int BCryptDeriveKeyPBKDF2(void *handle, const uint8_t *password, uint32_t passwordSize, const uint8_t *salt, uint32_t saltSize,
                          uint64_t iterations, uint8_t *output, uint32_t outputSize, uint32_t flags) {
    algorithm *a = handle;
    (void)flags;
    /* PBKDF2 needs an HMAC handle, as in CNG. */
    if (!a || !a->hmac || !output || iterations == 0 || iterations > 0x7fffffff) return STATUS_INVALID_PARAMETER;
    if (!PKCS5_PBKDF2_HMAC_SHA1((const char *)password, (int)passwordSize, salt, (int)saltSize, (int)iterations, (int)outputSize, output))
        return STATUS_INVALID_PARAMETER;
    return STATUS_SUCCESS;
}

int BCryptCloseAlgorithmProvider(void *handle, uint32_t flags) {
    (void)flags;
    free(handle);
    return STATUS_SUCCESS;
}
