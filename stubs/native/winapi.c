/* Stand-in for the user32, kernel32 and bcrypt functions that the launcher calls through DllImport,
   for Mono outside Windows (mapped by the dllmap entries of PELTAVAN-Launcher.exe.config).
   user32 is a plain window-manager stand-in; kernel32 and bcrypt do the real work. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/evp.h>

typedef uint16_t wchar16;

static char *utf8(const wchar16 *s, int32_t count) {
    size_t n = 0, i;
    char *out;
    if (!s) return NULL;
    if (count < 0) for (count = 0; s[count]; count++) ;
    out = malloc((size_t)count * 3 + 1);
    for (i = 0; i < (size_t)count; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < (size_t)count) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 63); out[n++] = 0x80 | (c & 63); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 63); out[n++] = 0x80 | ((c >> 6) & 63); out[n++] = 0x80 | (c & 63); }
    }
    out[n] = 0;
    return out;
}

/* ---- user32 ---- */

/* The same id for the same name in every process, in 0xC000-0xFFFF. */
uint32_t RegisterWindowMessage(const wchar16 *name) {
    uint32_t h = 2166136261u;
    for (; name && *name; name++) h = (h ^ *name) * 16777619u;
    return 0xC000 + h % 0x4000;
}
int32_t IsIconic(void *hwnd) { return 0; }
int32_t ReleaseCapture(void) { return 1; }
void *SendMessage(void *hwnd, int32_t msg, void *w, void *l) { return NULL; }
int32_t PostMessage(void *hwnd, uint32_t msg, void *w, void *l) { return 0; }
int32_t IsWindow(void *hwnd) { return 0; }
int32_t AllowSetForegroundWindow(int32_t pid) { return 1; }
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid) { if (pid) *pid = 0; return 0; }

/* ---- kernel32 ---- */

#define MOVEFILE_REPLACE_EXISTING 1
#define FILE_RENAME_FLAG_REPLACE_IF_EXISTS 1
#define FILE_RENAME_INFO_EX 22

static int32_t rename_to(const char *from, const char *to, int replace) {
    struct stat st;
    if (!replace && stat(to, &st) == 0) { errno = EEXIST; return 0; }
    return rename(from, to) == 0;
}

int32_t MoveFileExW(const wchar16 *existing, const wchar16 *replacement, uint32_t flags) {
    char *from = utf8(existing, -1), *to = utf8(replacement, -1);
    int32_t ok = from && to && rename_to(from, to, flags & MOVEFILE_REPLACE_EXISTING);
    free(from); free(to);
    return ok;
}

/* FILE_RENAME_INFO: flags at 0, root handle at 8, name length in bytes at 16, the name from 20.
   Mono's file handle is the file descriptor. */
int32_t SetFileInformationByHandle(intptr_t fd, int32_t info_class, const uint8_t *info, int32_t size) {
    char link[64], from[4096];
    uint32_t flags, length;
    ssize_t n;
    char *to;
    int32_t ok;
    if (info_class != FILE_RENAME_INFO_EX || size < 20) { errno = EINVAL; return 0; }
    memcpy(&flags, info, 4);
    memcpy(&length, info + 16, 4);
    if (20 + (int64_t)length > size) { errno = EINVAL; return 0; }
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)fd);
    n = readlink(link, from, sizeof from - 1);
    if (n <= 0) return 0;
    from[n] = 0;
    to = utf8((const wchar16 *)(info + 20), (int32_t)(length / 2));
    ok = rename_to(from, to, flags & FILE_RENAME_FLAG_REPLACE_IF_EXISTS);
    free(to);
    return ok;
}

/* 'RSMB': the SMBIOS table behind the 8-byte RawSMBIOSData header; 0 where the table is missing. */
uint32_t GetSystemFirmwareTable(uint32_t provider, uint32_t id, uint8_t *buffer, uint32_t size) {
    static uint8_t table[1 << 20];
    FILE *f;
    size_t n;
    if (provider != 0x52534D42) return 0;
    f = fopen("/sys/firmware/dmi/tables/DMI", "rb");
    if (!f) return 0;
    n = fread(table, 1, sizeof table, f);
    fclose(f);
    if (n == 0) return 0;
    if (buffer == NULL || size < n + 8) return (uint32_t)(n + 8);
    memset(buffer, 0, 8);
    buffer[4] = n & 0xFF; buffer[5] = (n >> 8) & 0xFF; buffer[6] = (n >> 16) & 0xFF; buffer[7] = (n >> 24) & 0xFF;
    memcpy(buffer + 8, table, n);
    return (uint32_t)(n + 8);
}

/* ---- bcrypt: AES-GCM decryption with OpenSSL's libcrypto ---- */

#define STATUS_AUTH_TAG_MISMATCH ((int32_t)0xC000A002)
#define STATUS_INVALID_PARAMETER ((int32_t)0xC000000D)

typedef struct {
    uint32_t cbSize, dwInfoVersion;
    uint8_t *pbNonce; uint32_t cbNonce;
    uint8_t *pbAuthData; uint32_t cbAuthData;
    uint8_t *pbTag; uint32_t cbTag;
    uint8_t *pbMacContext; uint32_t cbMacContext;
    uint32_t cbAAD; uint64_t cbData; uint32_t dwFlags;
} AuthInfo;

typedef struct { int gcm; } Algorithm;
typedef struct { uint8_t secret[32]; int length; } Key;

int32_t BCryptOpenAlgorithmProvider(void **alg, const wchar16 *id, const wchar16 *implementation, int32_t flags) {
    char *name = utf8(id, -1);
    int known = name && strcmp(name, "AES") == 0;
    free(name);
    if (!known) return STATUS_INVALID_PARAMETER;
    *alg = calloc(1, sizeof(Algorithm));
    return 0;
}

int32_t BCryptSetProperty(Algorithm *alg, const wchar16 *property, const uint8_t *input, int32_t size, int32_t flags) {
    char *name = utf8(property, -1), *value = utf8((const wchar16 *)input, size / 2);
    int ok = name && value && strcmp(name, "ChainingMode") == 0 && strcmp(value, "ChainingModeGCM") == 0;
    free(name); free(value);
    if (!ok) return STATUS_INVALID_PARAMETER;
    alg->gcm = 1;
    return 0;
}

int32_t BCryptGenerateSymmetricKey(Algorithm *alg, Key **key, void *object, int32_t objectSize, const uint8_t *secret, int32_t size, int32_t flags) {
    if (!alg->gcm || (size != 16 && size != 24 && size != 32)) return STATUS_INVALID_PARAMETER;
    *key = calloc(1, sizeof(Key));
    memcpy((*key)->secret, secret, size);
    (*key)->length = size;
    return 0;
}

int32_t BCryptDecrypt(Key *key, const uint8_t *input, int32_t inputSize, AuthInfo *info, void *iv, int32_t ivSize,
                      uint8_t *output, int32_t outputSize, int32_t *result, int32_t flags) {
    const EVP_CIPHER *cipher = key->length == 16 ? EVP_aes_128_gcm() : key->length == 24 ? EVP_aes_192_gcm() : EVP_aes_256_gcm();
    EVP_CIPHER_CTX *ctx;
    int n = 0, last = 0, ok;
    if (outputSize < inputSize || !info) return STATUS_INVALID_PARAMETER;
    ctx = EVP_CIPHER_CTX_new();
    ok = EVP_DecryptInit_ex(ctx, cipher, NULL, NULL, NULL)
        && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, (int)info->cbNonce, NULL)
        && EVP_DecryptInit_ex(ctx, NULL, NULL, key->secret, info->pbNonce)
        && (info->cbAuthData == 0 || EVP_DecryptUpdate(ctx, NULL, &n, info->pbAuthData, (int)info->cbAuthData))
        && EVP_DecryptUpdate(ctx, output, &n, input, inputSize)
        && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, (int)info->cbTag, info->pbTag);
    if (!ok) { EVP_CIPHER_CTX_free(ctx); return STATUS_INVALID_PARAMETER; }
    ok = EVP_DecryptFinal_ex(ctx, output + n, &last);
    EVP_CIPHER_CTX_free(ctx);
    if (!ok) { memset(output, 0, (size_t)outputSize); return STATUS_AUTH_TAG_MISMATCH; }
    *result = n + last;
    return 0;
}

int32_t BCryptDestroyKey(Key *key) { if (key) { memset(key, 0, sizeof *key); free(key); } return 0; }
int32_t BCryptCloseAlgorithmProvider(Algorithm *alg, int32_t flags) { free(alg); return 0; }
