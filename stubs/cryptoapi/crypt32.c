/* Stand-in for Windows crypt32.dll (the functions Document.Signer.API's Crypt32 class imports):
   DER encode/decode of X509_PUBLIC_KEY_INFO, X509_CERT_TO_BE_SIGNED and X509_CERT, public key info
   export/import through advapi32, certificate contexts with the key provider info property, and
   the system stores kept where Mono's X509Store keeps them (current user:
   ${XDG_CONFIG_HOME:-$HOME/.config}/.mono/certs/<NAME>/, local machine: /usr/share/.mono/certs/<NAME>/),
   each certificate in a DER file named as Mono names it, its key provider property beside it. */
#define _GNU_SOURCE
#include <dirent.h>
#include <limits.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/objects.h>
#include <openssl/x509.h>
#include <openssl/x509v3.h>
#include "capi.h"

#define X509_CERT 1
#define X509_CERT_TO_BE_SIGNED 2
#define X509_PUBLIC_KEY_INFO 8
#define CERT_STORE_PROV_SYSTEM_W 10
#define CERT_STORE_READONLY_FLAG 0x8000
#define CERT_SYSTEM_STORE_CURRENT_USER 0x10000
#define CERT_SYSTEM_STORE_LOCAL_MACHINE 0x20000
#define CERT_KEY_PROV_INFO_PROP_ID 2
#define CERT_STORE_ADD_NEW 1
#define CERT_STORE_ADD_USE_EXISTING 2
#define E_INVALIDARG 0x80070057
#define E_ACCESSDENIED 0x80070005
#define RSA_OID "1.2.840.113549.1.1.1"

typedef struct { DWORD cbData; BYTE *pbData; } BLOB;
typedef struct { char *pszObjId; BLOB Parameters; } ALGID;
typedef struct { DWORD cbData; BYTE *pbData; DWORD cUnusedBits; } BITBLOB;
typedef struct { ALGID Algorithm; BITBLOB PublicKey; } SPKI;
typedef struct { DWORD lo, hi; } FILETIME;
typedef struct { DWORD dwVersion; BLOB SerialNumber; ALGID SignatureAlgorithm; BLOB Issuer; FILETIME NotBefore, NotAfter;
	BLOB Subject; SPKI SubjectPublicKeyInfo; BITBLOB IssuerUniqueId, SubjectUniqueId; DWORD cExtension; void *rgExtension; } CERT_INFO;
typedef struct { BLOB ToBeSigned; ALGID SignatureAlgorithm; BITBLOB Signature; } SIGNED_INFO;
typedef struct { DWORD dwCertEncodingType; BYTE *pbCertEncoded; DWORD cbCertEncoded; void *pCertInfo; void *hCertStore; } CERT_CONTEXT;
typedef struct { uint16_t *pwszContainerName, *pwszProvName; DWORD dwProvType, dwFlags, cProvParam; void *rgProvParam; DWORD dwKeySpec; } KEY_PROV_INFO;

typedef struct store { char dir[PATH_MAX]; int readonly, refs, open; struct store *next; } store_t;
/* pCertInfo stays NULL: no caller reads it. */
typedef struct cctx { CERT_CONTEXT c; KEY_PROV_INFO *prov; struct cctx *next; } cctx_t;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static void unlock(int *x) { (void)x; pthread_mutex_unlock(&mu); }
#define LOCK pthread_mutex_lock(&mu); __attribute__((cleanup(unlock))) int lk_ = 0; (void)lk_;
static store_t *stores; static cctx_t *ctxs;

/* ---- DER ---- */

typedef struct { BYTE *b; size_t n, cap; } buf;
static void put(buf *o, const void *p, size_t n)
{
	if (o->n + n > o->cap) { o->cap = (o->n + n) * 2 + 64; o->b = realloc(o->b, o->cap); }
	memcpy(o->b + o->n, p, n); o->n += n;
}
static void tlv(buf *o, BYTE tag, const void *v, size_t n)
{
	BYTE h[6] = { tag }; int hl = 2;
	if (n < 0x80) h[1] = n;
	else { int k = n > 0xffffff ? 4 : n > 0xffff ? 3 : n > 0xff ? 2 : 1; h[1] = 0x80 | k; for (int i = 0; i < k; i++) h[2 + i] = n >> (8 * (k - 1 - i)); hl = 2 + k; }
	put(o, h, hl); put(o, v, n);
}
static void wrap(buf *o, BYTE tag, buf *in) { tlv(o, tag, in->b, in->n); free(in->b); memset(in, 0, sizeof *in); }

/* One element with the expected tag; *v, *n are its contents, *p moves past it. */
static int rd(const BYTE **p, const BYTE *end, BYTE tag, const BYTE **v, size_t *n)
{
	const BYTE *q = *p;
	if (end - q < 2 || q[0] != tag) return 0;
	size_t l = q[1]; q += 2;
	if (l & 0x80) { int k = l & 0x7f; if (k > 4 || end - q < k) return 0; l = 0; while (k--) l = (l << 8) | *q++; }
	if ((size_t)(end - q) < l) return 0;
	*v = q; *n = l; *p = q + l; return 1;
}

static int oid(buf *o, const char *txt)
{
	ASN1_OBJECT *ob = txt ? OBJ_txt2obj(txt, 1) : NULL; BYTE *d = NULL;
	int n = ob ? i2d_ASN1_OBJECT(ob, &d) : -1;
	if (n > 0) put(o, d, n);
	OPENSSL_free(d); ASN1_OBJECT_free(ob); return n > 0;
}

static int algid(buf *o, const ALGID *a)
{
	buf s = { 0 };
	if (!oid(&s, a->pszObjId)) { free(s.b); return 0; }
	if (a->Parameters.cbData) put(&s, a->Parameters.pbData, a->Parameters.cbData);
	else put(&s, "\x05\x00", 2);
	wrap(o, 0x30, &s); return 1;
}

static void bits(buf *o, BYTE tag, const BITBLOB *b, int rev)
{
	buf s = { 0 }; BYTE u = b->cUnusedBits; put(&s, &u, 1);
	for (DWORD i = 0; i < b->cbData; i++) put(&s, &b->pbData[rev ? b->cbData - 1 - i : i], 1);
	wrap(o, tag, &s);
}

static int spki(buf *o, const SPKI *k)
{
	buf s = { 0 };
	if (!algid(&s, &k->Algorithm)) { free(s.b); return 0; }
	bits(&s, 0x03, &k->PublicKey, 0); wrap(o, 0x30, &s); return 1;
}

static void ftime(buf *o, FILETIME ft)
{
	time_t t = (time_t)(((((uint64_t)ft.hi << 32) | ft.lo) - 116444736000000000ULL) / 10000000ULL);
	struct tm tm; gmtime_r(&t, &tm); char s[32]; int y = tm.tm_year + 1900;
	if (y >= 1950 && y < 2050) { snprintf(s, sizeof s, "%02d%02d%02d%02d%02d%02dZ", y % 100, tm.tm_mon + 1, tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec); tlv(o, 0x17, s, 13); }
	else { snprintf(s, sizeof s, "%04d%02d%02d%02d%02d%02dZ", y, tm.tm_mon + 1, tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec); tlv(o, 0x18, s, 15); }
}

/* CryptoAPI keeps integers little-endian; DER wants them big-endian and minimal. */
static void integer(buf *o, const BYTE *le, size_t n, int positive)
{
	BYTE *be = malloc(n + 2); size_t k = 0;
	if (positive && n && le[n - 1] & 0x80) be[k++] = 0;
	for (size_t i = 0; i < n; i++) be[k++] = le[n - 1 - i];
	if (!k) be[k++] = 0;
	size_t s = 0;
	while (k - s > 1 && ((be[s] == 0 && !(be[s + 1] & 0x80)) || (be[s] == 0xff && (be[s + 1] & 0x80)))) s++;
	tlv(o, 0x02, be + s, k - s); free(be);
}

static int tbs(buf *o, const CERT_INFO *c)
{
	buf s = { 0 }, t = { 0 };
	if (c->cExtension) return 0;
	if (c->dwVersion) { BYTE v[] = { 0xA0, 3, 2, 1, (BYTE)c->dwVersion }; put(&s, v, 5); }
	integer(&s, c->SerialNumber.pbData, c->SerialNumber.cbData, 0);
	if (!algid(&s, &c->SignatureAlgorithm)) { free(s.b); return 0; }
	put(&s, c->Issuer.pbData, c->Issuer.cbData);
	ftime(&t, c->NotBefore); ftime(&t, c->NotAfter); wrap(&s, 0x30, &t);
	put(&s, c->Subject.pbData, c->Subject.cbData);
	if (!spki(&s, &c->SubjectPublicKeyInfo)) { free(s.b); return 0; }
	if (c->IssuerUniqueId.cbData) bits(&s, 0x81, &c->IssuerUniqueId, 0);
	if (c->SubjectUniqueId.cbData) bits(&s, 0x82, &c->SubjectUniqueId, 0);
	wrap(o, 0x30, &s); return 1;
}

static BOOL out(buf *o, BYTE *pb, DWORD *pcb)
{
	BOOL r = 1;
	if (pb && *pcb < o->n) r = fail(ERROR_MORE_DATA);
	else if (pb) memcpy(pb, o->b, o->n);
	*pcb = o->n; free(o->b); return r;
}

BOOL CryptEncodeObject(DWORD enc, int type, const void *pv, BYTE *pb, DWORD *pcb)
{
	buf o = { 0 }; int ok;
	if (type == X509_PUBLIC_KEY_INFO) ok = spki(&o, pv);
	else if (type == X509_CERT_TO_BE_SIGNED) ok = tbs(&o, pv);
	else if (type == X509_CERT) {
		const SIGNED_INFO *s = pv; buf c = { 0 };
		put(&c, s->ToBeSigned.pbData, s->ToBeSigned.cbData);
		ok = algid(&c, &s->SignatureAlgorithm);
		bits(&c, 0x03, &s->Signature, 1);          /* signature bytes reversed, as CryptoAPI does */
		wrap(&o, 0x30, &c);
	} else return fail(ERROR_FILE_NOT_FOUND);
	if (!ok) { free(o.b); return fail(E_INVALIDARG); }
	return out(&o, pb, pcb);
}

/* The decoded CERT_PUBLIC_KEY_INFO and everything it points to, in the caller's buffer. */
static BOOL put_spki(const char *id, const BYTE *par, size_t parn, const BYTE *key, size_t keyn, BYTE unused, BYTE *pv, DWORD *pcb)
{
	size_t idn = strlen(id) + 1, need = sizeof(SPKI) + idn + parn + keyn;
	if (pv && *pcb < need) { *pcb = need; return fail(ERROR_MORE_DATA); }
	*pcb = need;
	if (!pv) return 1;
	SPKI *k = (SPKI *)pv; BYTE *d = pv + sizeof *k;
	k->Algorithm.pszObjId = memcpy(d, id, idn); d += idn;
	k->Algorithm.Parameters.cbData = parn; k->Algorithm.Parameters.pbData = parn ? memcpy(d, par, parn) : NULL; d += parn;
	k->PublicKey.cbData = keyn; k->PublicKey.pbData = memcpy(d, key, keyn); k->PublicKey.cUnusedBits = unused;
	return 1;
}

BOOL CryptDecodeObject(DWORD enc, int type, const BYTE *pb, DWORD cb, DWORD flags, void *pv, DWORD *pcb)
{
	if (type != X509_PUBLIC_KEY_INFO) return fail(ERROR_FILE_NOT_FOUND);
	const BYTE *p = pb, *end = pb + cb, *s, *a, *v, *k; size_t sn, an, vn, kn;
	if (!rd(&p, end, 0x30, &s, &sn)) return fail(CRYPT_E_ASN1_BADTAG);
	p = s; end = s + sn;
	if (!rd(&p, end, 0x30, &a, &an) || !rd(&p, end, 0x03, &k, &kn) || !kn) return fail(CRYPT_E_ASN1_BADTAG);
	const BYTE *q = a, *o = a; 
	if (!rd(&q, a + an, 0x06, &v, &vn)) return fail(CRYPT_E_ASN1_BADTAG);
	ASN1_OBJECT *ob = d2i_ASN1_OBJECT(NULL, &o, q - a); char id[128];
	if (!ob) return fail(CRYPT_E_ASN1_BADTAG);
	OBJ_obj2txt(id, sizeof id, ob, 1); ASN1_OBJECT_free(ob);
	return put_spki(id, q, a + an - q, k + 1, kn - 1, k[0], pv, pcb);
}

/* ---- public key info through advapi32 ---- */

BOOL CryptExportPublicKeyInfo(HANDLE32 hProv, DWORD spec, DWORD enc, void *pInfo, DWORD *pcb)
{
	HANDLE32 hk = 0; DWORD n = 0;
	if (!CryptGetUserKey(hProv, spec, &hk)) return 0;
	BYTE *blob = NULL;
	BOOL ok = CryptExportKey(hk, 0, PUBLICKEYBLOB, 0, NULL, &n) && (blob = malloc(n)) && CryptExportKey(hk, 0, PUBLICKEYBLOB, 0, blob, &n);
	int e = errno; CryptDestroyKey(hk); errno = e;
	if (!ok) { free(blob); return 0; }
	RSAPUBKEY rp; memcpy(&rp, blob + sizeof(BLOBHEADER), sizeof rp);
	buf s = { 0 }, o = { 0 };
	integer(&s, blob + sizeof(BLOBHEADER) + sizeof rp, rp.bitlen / 8, 1);
	integer(&s, (BYTE *)&rp.pubexp, 4, 1);
	wrap(&o, 0x30, &s); free(blob);
	ok = put_spki(RSA_OID, (const BYTE *)"\x05\x00", 2, o.b, o.n, 0, pInfo, pcb);
	free(o.b); return ok;
}

BOOL CryptImportPublicKeyInfo(HANDLE32 hProv, DWORD enc, const SPKI *k, HANDLE32 *phKey)
{
	if (!k || !k->Algorithm.pszObjId || strcmp(k->Algorithm.pszObjId, RSA_OID)) return fail(NTE_BAD_ALGID);
	const BYTE *p = k->PublicKey.pbData, *s, *n, *e; size_t sn, nn, en;
	if (!rd(&p, p + k->PublicKey.cbData, 0x30, &s, &sn)) return fail(CRYPT_E_ASN1_BADTAG);
	p = s;
	if (!rd(&p, s + sn, 0x02, &n, &nn) || !rd(&p, s + sn, 0x02, &e, &en) || en > 4) return fail(CRYPT_E_ASN1_BADTAG);
	while (nn > 1 && !n[0]) { n++; nn--; }
	DWORD len = sizeof(BLOBHEADER) + sizeof(RSAPUBKEY) + nn;
	BYTE *blob = calloc(1, len);
	BLOBHEADER hd = { PUBLICKEYBLOB, CUR_BLOB_VERSION, 0, CALG_RSA_KEYX };
	RSAPUBKEY rp = { 0x31415352, (DWORD)nn * 8, 0 };
	for (size_t i = 0; i < en; i++) rp.pubexp = (rp.pubexp << 8) | e[i];
	memcpy(blob, &hd, sizeof hd); memcpy(blob + sizeof hd, &rp, sizeof rp);
	for (size_t i = 0; i < nn; i++) blob[sizeof hd + sizeof rp + i] = n[nn - 1 - i];
	BOOL ok = CryptImportKey(hProv, blob, len, 0, 0, phKey);
	int er = errno; free(blob); errno = er; return ok;
}

/* ---- certificate contexts and stores ---- */

static cctx_t *find_ctx(const void *c) { for (cctx_t *x = ctxs; x; x = x->next) if (x == c) return x; return NULL; }
static store_t *find_store(const void *s) { for (store_t *x = stores; x; x = x->next) if (x == s && x->open) return x; return NULL; }

static cctx_t *new_ctx(const BYTE *pb, DWORD cb, store_t *st)
{
	cctx_t *x = calloc(1, sizeof *x);
	x->c.dwCertEncodingType = 0x10001; x->c.pbCertEncoded = malloc(cb); memcpy(x->c.pbCertEncoded, pb, cb);
	x->c.cbCertEncoded = cb; x->c.hCertStore = st;
	if (st) st->refs++;
	x->next = ctxs; ctxs = x; return x;
}

static void drop_store(store_t *st)
{
	if (!st || st->open || st->refs) return;
	for (store_t **p = &stores; *p; p = &(*p)->next) if (*p == st) { *p = st->next; break; }
	free(st);
}

void *CertCreateCertificateContext(DWORD enc, const BYTE *pb, DWORD cb)
{
	LOCK const BYTE *p = pb; X509 *x = d2i_X509(NULL, &p, cb);
	if (!x) { fail(CRYPT_E_ASN1_BADTAG); return NULL; }
	X509_free(x); return new_ctx(pb, cb, NULL);
}

static void free_ctx(cctx_t *x)
{
	for (cctx_t **p = &ctxs; *p; p = &(*p)->next) if (*p == x) { *p = x->next; break; }
	store_t *st = x->c.hCertStore;
	if (st) { st->refs--; drop_store(st); }
	free(x->c.pbCertEncoded); free(x->prov); free(x);
}

BOOL CertFreeCertificateContext(void *c)
{
	LOCK cctx_t *x = find_ctx(c);
	if (!c) return 1;
	if (!x) return fail(E_INVALIDARG);
	free_ctx(x); return 1;
}

static int mono_name(const BYTE *pb, DWORD cb, char *name);

static size_t u16len(const uint16_t *s) { size_t n = 0; if (s) while (s[n]) n++; return n; }

static KEY_PROV_INFO *copy_prov(const KEY_PROV_INFO *k, BYTE *dst, size_t *need)
{
	size_t a = k ? (u16len(k->pwszContainerName) + 1) * 2 : 0, b = k ? (u16len(k->pwszProvName) + 1) * 2 : 0;
	*need = sizeof *k + a + b;
	if (!dst || !k) return NULL;
	KEY_PROV_INFO *o = (KEY_PROV_INFO *)dst; *o = *k; o->cProvParam = 0; o->rgProvParam = NULL;
	o->pwszContainerName = k->pwszContainerName ? memcpy(dst + sizeof *k, k->pwszContainerName, a) : NULL;
	o->pwszProvName = k->pwszProvName ? memcpy(dst + sizeof *k + a, k->pwszProvName, b) : NULL;
	return o;
}

/* A certificate's key provider property in a system store: <certificate file less .cer>.keyprov beside it,
   holding the key spec, provider type and flags (DWORDs), then the container and provider names (UTF-16, each
   with its NUL). */
static void prov_path(char *path, const store_t *st, const char *name)
{
	snprintf(path, PATH_MAX, "%s/%.*s.keyprov", st->dir, (int)strlen(name) - 4, name);
}

static void put16(FILE *f, const uint16_t *s) { static const uint16_t none; fwrite(s ? s : &none, 2, u16len(s) + 1, f); }

static void save_prov(const char *path, const KEY_PROV_INFO *k)
{
	if (!k) { unlink(path); return; }
	FILE *f = fopen(path, "wb");
	if (!f) return;
	DWORD h[3] = { k->dwKeySpec, k->dwProvType, k->dwFlags };
	fwrite(h, 4, 3, f); put16(f, k->pwszContainerName); put16(f, k->pwszProvName); fclose(f);
}

static KEY_PROV_INFO *load_prov(const char *path)
{
	FILE *f = fopen(path, "rb"); uint16_t b[1024]; DWORD h[3]; size_t n = 0, need;
	if (!f) return NULL;
	if (fread(h, 4, 3, f) == 3) n = fread(b, 2, 1023, f);
	fclose(f); b[n] = 0;
	size_t c = u16len(b);
	if (c + 1 >= n) return NULL;
	KEY_PROV_INFO k = { b, b + c + 1, h[1], h[2], 0, NULL, h[0] };
	copy_prov(&k, NULL, &need);
	return copy_prov(&k, malloc(need), &need);
}

BOOL CertSetCertificateContextProperty(void *c, DWORD prop, DWORD flags, const void *pv)
{
	LOCK cctx_t *x = find_ctx(c);
	if (!x) return fail(E_INVALIDARG);
	if (prop != CERT_KEY_PROV_INFO_PROP_ID) return fail(E_INVALIDARG);
	free(x->prov); x->prov = NULL;
	size_t n; char name[512], path[PATH_MAX];
	if (pv) copy_prov(pv, NULL, &n), x->prov = copy_prov(pv, malloc(n), &n);
	if (x->c.hCertStore && mono_name(x->c.pbCertEncoded, x->c.cbCertEncoded, name))
		prov_path(path, x->c.hCertStore, name), save_prov(path, x->prov);
	return 1;
}

BOOL CertGetCertificateContextProperty(void *c, DWORD prop, void *pv, DWORD *pcb)
{
	LOCK cctx_t *x = find_ctx(c);
	if (!x) return fail(E_INVALIDARG);
	if (prop != CERT_KEY_PROV_INFO_PROP_ID || !x->prov) return fail(CRYPT_E_NOT_FOUND);
	size_t n; copy_prov(x->prov, NULL, &n);
	if (pv && *pcb < n) { *pcb = n; return fail(ERROR_MORE_DATA); }
	*pcb = n;
	if (pv) copy_prov(x->prov, pv, &n);
	return 1;
}

void *CertOpenStore(int provider, DWORD enc, HANDLE32 hProv, DWORD flags, const void *pvPara)
{
	LOCK if (provider != CERT_STORE_PROV_SYSTEM_W) { fail(ERROR_CALL_NOT_IMPLEMENTED); return NULL; }
	const uint16_t *w = pvPara; char name[256]; size_t i = 0;
	for (; w && w[i] && i < sizeof name - 1; i++) name[i] = w[i] < 0x80 && w[i] != '/' ? (char)w[i] : '_';
	name[i] = 0;
	DWORD loc = flags & (CERT_SYSTEM_STORE_CURRENT_USER | CERT_SYSTEM_STORE_LOCAL_MACHINE);
	if (!i || (loc != CERT_SYSTEM_STORE_CURRENT_USER && loc != CERT_SYSTEM_STORE_LOCAL_MACHINE)) { fail(E_INVALIDARG); return NULL; }
	store_t *st = calloc(1, sizeof *st);
	const char *xdg = getenv("XDG_CONFIG_HOME"), *home = getenv("HOME");
	if (loc == CERT_SYSTEM_STORE_LOCAL_MACHINE) snprintf(st->dir, PATH_MAX, "/usr/share/.mono/certs/%s", name);
	else if (xdg && *xdg) snprintf(st->dir, PATH_MAX, "%s/.mono/certs/%s", xdg, name);
	else snprintf(st->dir, PATH_MAX, "%s/.config/.mono/certs/%s", home ? home : ".", name);
	st->readonly = (flags & CERT_STORE_READONLY_FLAG) != 0; st->open = 1;
	st->next = stores; stores = st; return st;
}

BOOL CertCloseStore(void *s, DWORD flags)
{
	LOCK store_t *st = find_store(s);
	if (!st) return fail(ERROR_INVALID_HANDLE);
	st->open = 0; drop_store(st); return 1;
}

static void hex(char *o, const BYTE *b, size_t n) { for (size_t i = 0; i < n; i++) sprintf(o + strlen(o), "%02X", b[i]); }

/* Mono's file name: ski-<subject key id><serial, little-endian>.cer, or without that extension
   tbp-<hash of the to-be-signed part with the signature's hash algorithm>.cer */
static int mono_name(const BYTE *pb, DWORD cb, char *name)
{
	const BYTE *p = pb; X509 *x = d2i_X509(NULL, &p, cb);
	if (!x) return 0;
	const ASN1_OCTET_STRING *ski = X509_get0_subject_key_id(x); int ok = 1;
	if (ski) {
		strcpy(name, "ski-"); hex(name, ASN1_STRING_get0_data(ski), ASN1_STRING_length(ski));
		BYTE *d = NULL; int n = i2d_ASN1_INTEGER(X509_get0_serialNumber(x), &d);
		const BYTE *q = d, *v; size_t vn;
		if (n > 0 && rd(&q, d + n, 0x02, &v, &vn)) for (size_t i = vn; i > 0; i--) hex(name, v + i - 1, 1);
		OPENSSL_free(d);
	} else {
		const BYTE *q = pb, *s, *t = NULL; size_t sn, tn; int md = NID_undef;
		if (rd(&q, pb + cb, 0x30, &s, &sn)) { q = s; t = s; rd(&q, s + sn, 0x30, &s, &tn); }
		OBJ_find_sigid_algs(X509_get_signature_nid(x), &md, NULL);
		EVP_MD *m = EVP_MD_fetch(NULL, OBJ_nid2sn(md), NULL); BYTE h[EVP_MAX_MD_SIZE]; unsigned hn = 0;
		ok = m && t && EVP_Digest(t, q - t, h, &hn, m, NULL);
		EVP_MD_free(m);
		strcpy(name, "tbp-"); hex(name, h, hn);
	}
	strcat(name, ".cer"); X509_free(x); return ok;
}

static BOOL add(store_t *st, const BYTE *pb, DWORD cb, DWORD disp, cctx_t *from, void **pp)
{
	char name[512], path[PATH_MAX];
	if (!st) return fail(ERROR_INVALID_HANDLE);
	if (st->readonly) return fail(E_ACCESSDENIED);
	if (!mono_name(pb, cb, name)) return fail(CRYPT_E_ASN1_BADTAG);
	snprintf(path, sizeof path, "%s/%s", st->dir, name);
	struct stat sb; int exists = !stat(path, &sb);
	if (exists && disp == CERT_STORE_ADD_NEW) return fail(CRYPT_E_EXISTS);
	if (!exists || disp != CERT_STORE_ADD_USE_EXISTING) {
		char d[PATH_MAX]; snprintf(d, sizeof d, "%s", st->dir);
		for (char *s = d + 1; *s; s++) if (*s == '/') { *s = 0; mkdir(d, 0755); *s = '/'; }
		mkdir(d, 0755);
		FILE *f = fopen(path, "wb");
		if (!f) return fail(E_ACCESSDENIED);
		int ok = fwrite(pb, 1, cb, f) == cb; fclose(f);
		if (!ok) return fail(E_ACCESSDENIED);
		prov_path(path, st, name); save_prov(path, from ? from->prov : NULL);
	}
	if (pp) {
		cctx_t *x = new_ctx(pb, cb, st); size_t n;
		if (from && from->prov) { copy_prov(from->prov, NULL, &n); x->prov = copy_prov(from->prov, malloc(n), &n); }
		*pp = x;
	}
	return 1;
}

BOOL CertAddEncodedCertificateToStore(void *s, DWORD enc, const BYTE *pb, DWORD cb, DWORD disp, void **pp)
{
	LOCK return add(find_store(s), pb, cb, disp, NULL, pp);
}

BOOL CertAddCertificateContextToStore(void *s, void *c, DWORD disp, void **pp)
{
	LOCK cctx_t *x = find_ctx(c);
	if (!x) return fail(E_INVALIDARG);
	return add(find_store(s), x->c.pbCertEncoded, x->c.cbCertEncoded, disp, x, pp);
}

static int by_name(const struct dirent **a, const struct dirent **b) { return strcmp((*a)->d_name, (*b)->d_name); }
static int is_cer(const struct dirent *e) { size_t n = strlen(e->d_name); return n > 4 && !strcmp(e->d_name + n - 4, ".cer"); }

/* The store's certificates in file name order, each with its key provider property; prev (freed here) is the
   one the last call gave. */
void *CertEnumCertificatesInStore(void *s, void *prev)
{
	LOCK store_t *st = find_store(s); cctx_t *p = find_ctx(prev), *r = NULL;
	char after[512] = "", path[PATH_MAX]; struct dirent **list;
	if (!st) { fail(ERROR_INVALID_HANDLE); return NULL; }
	if (p) { mono_name(p->c.pbCertEncoded, p->c.cbCertEncoded, after); free_ctx(p); }
	int n = scandir(st->dir, &list, is_cer, by_name);
	for (int i = 0; i < n; i++) {
		snprintf(path, sizeof path, "%s/%s", st->dir, list[i]->d_name);
		FILE *f = !r && strcmp(list[i]->d_name, after) > 0 ? fopen(path, "rb") : NULL;
		if (f) {
			fseek(f, 0, SEEK_END); long len = ftell(f); rewind(f);
			BYTE *b = malloc(len + 1);
			if (fread(b, 1, len, f) == (size_t)len) r = new_ctx(b, len, st);
			free(b); fclose(f);
			if (r) prov_path(path, st, list[i]->d_name), r->prov = load_prov(path);
		}
		free(list[i]);
	}
	if (n >= 0) free(list);
	if (!r) fail(CRYPT_E_NOT_FOUND);
	return r;
}
