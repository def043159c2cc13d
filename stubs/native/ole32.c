/* Stands in for ole32's CoCreateInstance and, behind it, the CA key's COM object (XTXApp) that
   CAHelper creates by CLSID. The object's vtable follows the method order of the XTXApp declaration in
   stubs/XTXAppCOMLib (IUnknown first, each method returning an HRESULT with its result last; strings are
   BSTRs: UTF-16 after a 4-byte byte-length prefix, malloc'ed). The key is the state file named by
   DALVORA_CAKEY (see state.h), read at each call; no file means no key. Keys: certid, user (the
   certificate's user name), pin, retries (PIN tries left; a wrong PIN takes one, the right one gives
   back 6; 0 locks the key), notbefore and notafter (yyyyMMdd). The certificates are made from these:
   base64 of "certid|user|notbefore|notafter|sign" (the exchange certificate ends in "exchange"); a
   signature is base64(SHA-256(certificate text + data)), so signing and verifying are computed from
   the input. */
#include "state.h"
#include <stdint.h>

#define ENV "DALVORA_CAKEY"
#define MAX_RETRIES 6
typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef int16_t VBOOL;
#define S_OK 0
#define VTRUE ((VBOOL)-1)

/* ---- strings: BSTR (UTF-16) <-> UTF-8 ---- */
static char *utf8(const WCHAR *w)
{
    size_t n = 0, i = 0;
    char *s;
    while (w && w[n]) n++;
    s = malloc(n * 3 + 1);
    for (size_t k = 0; k < n; k++) {
        uint32_t c = w[k];
        if (c >= 0xD800 && c < 0xDC00 && k + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++k] - 0xDC00);
        if (c < 0x80) s[i++] = c;
        else if (c < 0x800) { s[i++] = 0xC0 | c >> 6; s[i++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { s[i++] = 0xE0 | c >> 12; s[i++] = 0x80 | (c >> 6 & 63); s[i++] = 0x80 | (c & 63); }
        else { s[i++] = 0xF0 | c >> 18; s[i++] = 0x80 | (c >> 12 & 63); s[i++] = 0x80 | (c >> 6 & 63); s[i++] = 0x80 | (c & 63); }
    }
    s[i] = 0;
    return s;
}

static WCHAR *bstr(const char *s)
{
    size_t n = strlen(s), i = 0;
    uint32_t *len = malloc(4 + (n + 1) * 4);
    WCHAR *w = (WCHAR *)(len + 1);
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (p[0] & 63) << 12 | (p[1] & 63) << 6 | (p[2] & 63); p += 3; }
        else if (c >= 0xE0) { c = (c & 15) << 12 | (p[0] & 63) << 6 | (p[1] & 63); p += 2; }
        else if (c >= 0xC0) { c = (c & 31) << 6 | (p[0] & 63); p += 1; }
        if (c >= 0x10000) { c -= 0x10000; w[i++] = 0xD800 + (c >> 10); w[i++] = 0xDC00 + (c & 1023); }
        else w[i++] = c;
    }
    w[i] = 0;
    *len = i * 2;
    return w;
}

/* ---- SHA-256 and base64 ---- */
static const uint32_t K[64] = {
    0x428a2f98,0x71374491,0xb5c0fbcf,0xe9b5dba5,0x3956c25b,0x59f111f1,0x923f82a4,0xab1c5ed5,0xd807aa98,0x12835b01,0x243185be,0x550c7dc3,
    0x72be5d74,0x80deb1fe,0x9bdc06a7,0xc19bf174,0xe49b69c1,0xefbe4786,0x0fc19dc6,0x240ca1cc,0x2de92c6f,0x4a7484aa,0x5cb0a9dc,0x76f988da,
    0x983e5152,0xa831c66d,0xb00327c8,0xbf597fc7,0xc6e00bf3,0xd5a79147,0x06ca6351,0x14292967,0x27b70a85,0x2e1b2138,0x4d2c6dfc,0x53380d13,
    0x650a7354,0x766a0abb,0x81c2c92e,0x92722c85,0xa2bfe8a1,0xa81a664b,0xc24b8b70,0xc76c51a3,0xd192e819,0xd6990624,0xf40e3585,0x106aa070,
    0x19a4c116,0x1e376c08,0x2748774c,0x34b0bcb5,0x391c0cb3,0x4ed8aa4a,0x5b9cca4f,0x682e6ff3,0x748f82ee,0x78a5636f,0x84c87814,0x8cc70208,
    0x90befffa,0xa4506ceb,0xbef9a3f7,0xc67178f2};
#define ROR(x, n) ((x) >> (n) | (x) << (32 - (n)))

static void sha256(const unsigned char *msg, size_t len, unsigned char out[32])
{
    uint32_t h[8] = {0x6a09e667,0xbb67ae85,0x3c6ef372,0xa54ff53a,0x510e527f,0x9b05688c,0x1f83d9ab,0x5be0cd19};
    size_t total = (len + 9 + 63) / 64 * 64;
    unsigned char *m = calloc(total, 1);
    memcpy(m, msg, len);
    m[len] = 0x80;
    for (int i = 0; i < 8; i++) m[total - 1 - i] = (uint64_t)len * 8 >> (8 * i);
    for (size_t b = 0; b < total; b += 64) {
        uint32_t w[64], a[8];
        for (int i = 0; i < 16; i++) w[i] = m[b + 4 * i] << 24 | m[b + 4 * i + 1] << 16 | m[b + 4 * i + 2] << 8 | m[b + 4 * i + 3];
        for (int i = 16; i < 64; i++)
            w[i] = w[i - 16] + (ROR(w[i - 15], 7) ^ ROR(w[i - 15], 18) ^ w[i - 15] >> 3) + w[i - 7] + (ROR(w[i - 2], 17) ^ ROR(w[i - 2], 19) ^ w[i - 2] >> 10);
        memcpy(a, h, sizeof a);
        for (int i = 0; i < 64; i++) {
            uint32_t t1 = a[7] + (ROR(a[4], 6) ^ ROR(a[4], 11) ^ ROR(a[4], 25)) + ((a[4] & a[5]) ^ (~a[4] & a[6])) + K[i] + w[i];
            uint32_t t2 = (ROR(a[0], 2) ^ ROR(a[0], 13) ^ ROR(a[0], 22)) + ((a[0] & a[1]) ^ (a[0] & a[2]) ^ (a[1] & a[2]));
            memmove(a + 1, a, 7 * sizeof *a);
            a[4] += t1;
            a[0] = t1 + t2;
        }
        for (int i = 0; i < 8; i++) h[i] += a[i];
    }
    free(m);
    for (int i = 0; i < 32; i++) out[i] = h[i / 4] >> (24 - 8 * (i % 4));
}

static const char B64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

static char *base64(const unsigned char *d, size_t n)
{
    char *s = malloc(n / 3 * 4 + 5), *p = s;
    for (size_t i = 0; i < n; i += 3) {
        uint32_t v = d[i] << 16 | (i + 1 < n ? d[i + 1] << 8 : 0) | (i + 2 < n ? d[i + 2] : 0);
        *p++ = B64[v >> 18];
        *p++ = B64[v >> 12 & 63];
        *p++ = i + 1 < n ? B64[v >> 6 & 63] : '=';
        *p++ = i + 2 < n ? B64[v & 63] : '=';
    }
    *p = 0;
    return s;
}

static char *unbase64(const char *s)
{
    char *out = malloc(strlen(s) + 1), *p = out;
    uint32_t v = 0;
    int bits = 0;
    for (; *s && *s != '='; s++) {
        const char *c = strchr(B64, *s);
        if (!c) continue;
        v = v << 6 | (uint32_t)(c - B64);
        if ((bits += 6) >= 8) *p++ = v >> (bits -= 8) & 255;
    }
    *p = 0;
    return out;
}

/* ---- the key ---- */
static int key_field(const char *key, char *buf, size_t n)
{
    return state_get(ENV, key, 0, buf, n) != NULL;
}

/* The key's certificate (kind "sign" or "exchange") when certId is its id, else "". */
static char *cert_text(const char *certId, const char *kind)
{
    char id[256], user[1024], nb[64], na[64], raw[2048];
    if (!key_field("certid", id, sizeof id) || strcmp(id, certId) != 0) return strdup("");
    if (!key_field("user", user, sizeof user)) user[0] = 0;
    if (!key_field("notbefore", nb, sizeof nb)) nb[0] = 0;
    if (!key_field("notafter", na, sizeof na)) na[0] = 0;
    snprintf(raw, sizeof raw, "%s|%s|%s|%s|%s", id, user, nb, na, kind);
    return base64((unsigned char *)raw, strlen(raw));
}

static char *signature(const char *cert, const char *data)
{
    size_t n = strlen(cert) + strlen(data);
    char *both = malloc(n + 1);
    unsigned char h[32];
    strcpy(both, cert);
    strcat(both, data);
    sha256((unsigned char *)both, n, h);
    free(both);
    return base64(h, 32);
}

static int retries(void)
{
    char v[32];
    return key_field("retries", v, sizeof v) ? atoi(v) : 0;
}

typedef struct Obj { void **vtbl; int refs; int login; } Obj;

static HRESULT QueryInterface(Obj *o, const void *iid, void **ppv) { *ppv = o; o->refs++; return S_OK; }
static uint32_t AddRef(Obj *o) { return ++o->refs; }
static uint32_t Release(Obj *o)
{
    int r = --o->refs;
    if (r == 0) free(o);
    return r;
}

static HRESULT SetUserConfig(Obj *o, int type, WCHAR *config, VBOOL *ret) { *ret = VTRUE; return S_OK; }

static HRESULT SOF_GetUserList(Obj *o, WCHAR **ret)
{
    char id[256], user[1024], list[1400] = "";
    if (key_field("certid", id, sizeof id) && key_field("user", user, sizeof user))
        snprintf(list, sizeof list, "%s||%s&&&", user, id);
    *ret = bstr(list);
    return S_OK;
}

static HRESULT SOF_Login(Obj *o, WCHAR *certId, WCHAR *pin, VBOOL *ret)
{
    char *c = utf8(certId), *p = utf8(pin), id[256], want[256], n[16];
    int left = retries();
    o->login = key_field("certid", id, sizeof id) && strcmp(id, c) == 0 && left > 0 && key_field("pin", want, sizeof want) && strcmp(want, p) == 0;
    if (key_field("certid", id, sizeof id) && strcmp(id, c) == 0) {
        snprintf(n, sizeof n, "%d", o->login ? MAX_RETRIES : left > 0 ? left - 1 : 0);
        state_set(ENV, "retries", n);
    }
    *ret = o->login ? VTRUE : 0;
    free(c);
    free(p);
    return S_OK;
}

static HRESULT SOF_GetRetryCount(Obj *o, WCHAR *certId, int *ret)
{
    char *c = utf8(certId), id[256];
    *ret = key_field("certid", id, sizeof id) && strcmp(id, c) == 0 ? retries() : 0;
    free(c);
    return S_OK;
}

static HRESULT export_cert(WCHAR *certId, const char *kind, WCHAR **ret)
{
    char *c = utf8(certId), *cert = cert_text(c, kind);
    *ret = bstr(cert);
    free(c);
    free(cert);
    return S_OK;
}

static HRESULT SOF_ExportUserCert(Obj *o, WCHAR *certId, WCHAR **ret) { return export_cert(certId, "sign", ret); }
static HRESULT SOF_ExportExChangeUserCert(Obj *o, WCHAR *certId, WCHAR **ret) { return export_cert(certId, "exchange", ret); }

/* Type 11: valid from, 12: valid to; read from the certificate given. */
static HRESULT SOF_GetCertInfo(Obj *o, WCHAR *cert, int16_t type, WCHAR **ret)
{
    char *c = utf8(cert), *raw = unbase64(c), *f = raw, *field = "";
    int want = type == 11 ? 2 : type == 12 ? 3 : -1;
    for (int i = 0; want >= 0 && f; i++, f = strchr(f, '|') ? strchr(f, '|') + 1 : NULL)
        if (i == want) { field = f; break; }
    if (*field) field[strcspn(field, "|")] = 0;
    *ret = bstr(field);
    free(c);
    free(raw);
    return S_OK;
}

static HRESULT GetDeviceInfo(Obj *o, WCHAR *certId, int type, WCHAR **ret) { *ret = bstr(""); return S_OK; }

static HRESULT SOF_SignData(Obj *o, WCHAR *certId, WCHAR *data, WCHAR **ret)
{
    char *c = utf8(certId), *d = utf8(data), *cert = cert_text(c, "sign"), *sig = o->login && *cert ? signature(cert, d) : strdup("");
    *ret = bstr(sig);
    free(c); free(d); free(cert); free(sig);
    return S_OK;
}

static HRESULT SOF_VerifySignedData(Obj *o, WCHAR *cert, WCHAR *data, WCHAR *sigValue, VBOOL *ret)
{
    char *c = utf8(cert), *d = utf8(data), *s = utf8(sigValue), *want = signature(c, d);
    *ret = strcmp(want, s) == 0 ? VTRUE : 0;
    free(c); free(d); free(s); free(want);
    return S_OK;
}

/* In the order of the XTXApp declaration. */
static void *vtbl[] = {
    QueryInterface, AddRef, Release,
    SetUserConfig, SOF_VerifySignedData, SOF_Login, SOF_GetRetryCount, SOF_ExportUserCert,
    SOF_ExportExChangeUserCert, SOF_GetCertInfo, GetDeviceInfo, SOF_SignData, SOF_GetUserList,
};

/* {3F367B74-92D9-4C5E-AB93-234F8A91D5E6}, as the GUID's bytes in memory */
static const unsigned char CLSID_XTXApp[16] = {0x74,0x7B,0x36,0x3F,0xD9,0x92,0x5E,0x4C,0xAB,0x93,0x23,0x4F,0x8A,0x91,0xD5,0xE6};

HRESULT CoCreateInstance(const void *rclsid, void *outer, uint32_t ctx, const void *riid, void **ppv)
{
    Obj *o;
    if (memcmp(rclsid, CLSID_XTXApp, 16) != 0) { *ppv = NULL; return (HRESULT)0x80040154; }
    o = calloc(1, sizeof *o);
    o->vtbl = vtbl;
    o->refs = 1;
    *ppv = o;
    return S_OK;
}
