/*
 * Stand-in for Windows DPAPI (crypt32.dll CryptProtectData / CryptUnprotectData), which the program
 * uses to keep its scheme key (arc.key) and login token (account.dat) readable only by the current
 * user. It lets those code paths run on machines without Windows; it is NOT real DPAPI and its
 * protection is not cryptographically strong.
 *
 * Protected data is bound to the user id and to the caller's entropy: the output is
 * "DPS1" | nonce (8) | tag (8) | data XORed with a keystream derived from (user, entropy, nonce).
 * Unprotecting with another user or other entropy fails the tag check and returns FALSE.
 * Output buffers come from malloc and are released by the kernel32.dll stand-in's LocalFree.
 *
 * Built by the test project as `crypt32.dll` (a shared object) next to the tests.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    uint32_t cbData;
    uint8_t *pbData;
} DATA_BLOB;

static uint64_t fnv(uint64_t h, const uint8_t *p, size_t n) {
    for (size_t i = 0; i < n; i++) {
        h ^= p[i];
        h *= 1099511628211ULL;
    }
    return h;
}

static uint64_t mix(uint64_t z) {
    z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ULL;
    z = (z ^ (z >> 27)) * 0x94D049BB133111EBULL;
    return z ^ (z >> 31);
}

static uint64_t seed_for(const DATA_BLOB *entropy) {
    uint64_t h = 1469598103934665603ULL;
    uint32_t uid = (uint32_t)getuid();
    h = fnv(h, (const uint8_t *)"dpapi-standin", 13);
    h = fnv(h, (const uint8_t *)&uid, sizeof uid);
    if (entropy && entropy->pbData && entropy->cbData) h = fnv(h, entropy->pbData, entropy->cbData);
    return mix(h);
}

static void apply_stream(uint64_t seed, const uint8_t *nonce, const uint8_t *in, uint8_t *out, uint32_t n) {
    uint64_t base = fnv(seed, nonce, 8);
    for (uint32_t i = 0; i < n; i += 8) {
        uint64_t k = mix(base + i);
        for (uint32_t j = 0; j < 8 && i + j < n; j++) out[i + j] = in[i + j] ^ (uint8_t)(k >> (8 * j));
    }
}

static uint64_t tag_for(uint64_t seed, const uint8_t *nonce, const uint8_t *plain, uint32_t n) {
    return mix(fnv(fnv(mix(seed ^ 0x7461677461677461ULL), nonce, 8), plain, n));
}

int CryptProtectData(DATA_BLOB *in, const void *desc, DATA_BLOB *entropy, void *reserved, void *prompt,
                     uint32_t flags, DATA_BLOB *out) {
    (void)desc; (void)reserved; (void)prompt; (void)flags;
    if (!in || !out || (in->cbData && !in->pbData)) return 0;
    static uint64_t counter;
    uint64_t seed = seed_for(entropy);
    uint64_t nv = mix((uint64_t)time(NULL) ^ ((uint64_t)getpid() << 32) ^ ++counter ^ (uint64_t)(uintptr_t)in);
    uint8_t *buf = malloc(20 + (size_t)in->cbData);
    if (!buf) return 0;
    memcpy(buf, "DPS1", 4);
    memcpy(buf + 4, &nv, 8);
    uint64_t tag = tag_for(seed, buf + 4, in->pbData, in->cbData);
    memcpy(buf + 12, &tag, 8);
    apply_stream(seed, buf + 4, in->pbData, buf + 20, in->cbData);
    out->cbData = 20 + in->cbData;
    out->pbData = buf;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void *desc, DATA_BLOB *entropy, void *reserved, void *prompt,
                       uint32_t flags, DATA_BLOB *out) {
    (void)desc; (void)reserved; (void)prompt; (void)flags;
    if (!in || !out || !in->pbData || in->cbData < 20 || memcmp(in->pbData, "DPS1", 4) != 0) return 0;
    uint32_t n = in->cbData - 20;
    uint64_t seed = seed_for(entropy);
    uint8_t *plain = malloc(n ? n : 1);
    if (!plain) return 0;
    apply_stream(seed, in->pbData + 4, in->pbData + 20, plain, n);
    uint64_t tag;
    memcpy(&tag, in->pbData + 12, 8);
    if (tag != tag_for(seed, in->pbData + 4, plain, n)) {
        free(plain);
        return 0;
    }
    out->cbData = n;
    out->pbData = plain;
    return 1;
}
