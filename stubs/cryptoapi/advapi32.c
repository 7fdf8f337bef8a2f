/* Stand-in for the CryptoAPI part of Windows advapi32.dll (the functions Document.Signer.API's
   Advapi32 class imports), done with OpenSSL 3. Software providers of type PROV_RSA_FULL named in
   cryptoapi.conf (CRYPTOAPI_CONF, default ../cryptoapi/cryptoapi.conf beside this library's lib/
   folder); key containers are folders under $CRYPTOAPI_KEYS (default $HOME/.cryptoapi), in
   user/<provider>/<container> or machine/<provider>/<container>, holding one RSA key per key spec
   (<spec>.key), its certificate (<spec>.cer, KP_CERTIFICATE) and the container PIN (pin).
   Byte order of signatures and key blobs is CryptoAPI's (little-endian). */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <limits.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/core_names.h>
#include <openssl/evp.h>
#include <openssl/param_build.h>
#include <openssl/pem.h>
#include <openssl/provider.h>
#include <openssl/rand.h>
#include <openssl/rsa.h>
#include "capi.h"

#define CRYPT_NEWKEYSET 0x8
#define CRYPT_DELETEKEYSET 0x10
#define CRYPT_MACHINE_KEYSET 0x20
#define CRYPT_VERIFYCONTEXT 0xF0000000u
#define ACQUIRE_FLAGS (0x2 | 0x8 | 0x10 | 0x20 | 0x40 | CRYPT_VERIFYCONTEXT)
#define CRYPT_MACHINE_DEFAULT 1
#define CRYPT_USER_DEFAULT 2
#define CRYPT_FIRST 1
#define CRYPT_EXPORTABLE 1
#define PP_ENUMALGS 1
#define PP_ENUMCONTAINERS 2
#define PP_CONTAINER 6
#define PP_KEYEXCHANGE_PIN 32
#define PP_SIGNATURE_PIN 33
#define KP_KEYLEN 9
#define KP_EFFECTIVE_KEYLEN 19
#define KP_CERTIFICATE 26
#define HP_HASHVAL 2

enum { K_PROV = 1, K_KEY, K_HASH };
typedef struct { int kind; int refs; int machine, verify; char prov[256], name[256], dir[PATH_MAX];
	char **list; int nlist, idx, alg; } prov_t;
typedef struct { int kind; ALG_ID alg; int spec, exportable; EVP_PKEY *pk; char dir[PATH_MAX];
	BYTE k[32]; int klen, effbits; EVP_CIPHER_CTX *cx[2]; } ckey_t;
typedef struct { int kind; int prov; ALG_ID alg; EVP_MD_CTX *md; BYTE v[EVP_MAX_MD_SIZE]; unsigned vlen; int done; } hash_t;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static void unlock(int *x) { (void)x; pthread_mutex_unlock(&mu); }
#define LOCK pthread_mutex_lock(&mu); __attribute__((cleanup(unlock))) int lk_ = 0; (void)lk_;

static void **tab; static int ntab;
static OSSL_LIB_CTX *lib;
static struct { DWORD type; char name[256]; } provs[64];
static int nprovs; static char user_def[256], machine_def[256];

static void init(void)
{
	if (lib) return;
	lib = OSSL_LIB_CTX_new();
	OSSL_PROVIDER_load(lib, "default");
	OSSL_PROVIDER_load(lib, "legacy");
	char path[PATH_MAX]; const char *conf = getenv("CRYPTOAPI_CONF");
	if (!conf) {
		Dl_info di; dladdr((void *)init, &di);
		snprintf(path, sizeof path, "%s", di.dli_fname);
		char *s = strrchr(path, '/');
		if (s) *s = 0; else strcpy(path, ".");
		strncat(path, "/../cryptoapi/cryptoapi.conf", sizeof path - strlen(path) - 1);
		conf = path;
	}
	FILE *f = fopen(conf, "r"); char line[512];
	while (f && fgets(line, sizeof line, f)) {
		line[strcspn(line, "\r\n")] = 0;
		char *eq = strchr(line, '=');
		if (line[0] == '#' || !eq) continue;
		char *v = eq + 1; while (*v == ' ') v++;
		if (!strncmp(line, "provider", 8) && nprovs < 64) {
			provs[nprovs].type = (DWORD)strtoul(v, &v, 10); while (*v == ' ') v++;
			snprintf(provs[nprovs++].name, 256, "%s", v);
		} else if (!strncmp(line, "user_default", 12)) snprintf(user_def, 256, "%s", v);
		else if (!strncmp(line, "machine_default", 15)) snprintf(machine_def, 256, "%s", v);
	}
	if (f) fclose(f);
}

/* Handles are never reused, so a late release from a finalizer cannot hit a newer object. */
static int newh(void *o)
{
	static int next = 1;
	if (next >= ntab) { int n = ntab ? ntab * 2 : 256; tab = realloc(tab, n * sizeof *tab); memset(tab + ntab, 0, (n - ntab) * sizeof *tab); ntab = n; }
	tab[next] = o; return next++;
}
static void *geth(int h, int kind) { return h > 0 && h < ntab && tab[h] && *(int *)tab[h] == kind ? tab[h] : NULL; }

/* ---- providers and containers ---- */

static const char *find_prov(const char *name, DWORD *type)
{
	for (int i = 0; i < nprovs; i++) if (!strcmp(provs[i].name, name)) { *type = provs[i].type; return provs[i].name; }
	return NULL;
}

static void set_dir(char *out, int machine, const char *prov, const char *cont)
{
	const char *root = getenv("CRYPTOAPI_KEYS"); char def[PATH_MAX];
	if (!root) { snprintf(def, sizeof def, "%s/.cryptoapi", getenv("HOME") ? getenv("HOME") : "."); root = def; }
	snprintf(out, PATH_MAX, "%s/%s/%s%s%s", root, machine ? "machine" : "user", prov, cont ? "/" : "", cont ? cont : "");
}

static void mkdirs(const char *dir)
{
	char p[PATH_MAX]; snprintf(p, sizeof p, "%s", dir);
	for (char *s = p + 1; *s; s++) if (*s == '/') { *s = 0; mkdir(p, 0700); *s = '/'; }
	mkdir(p, 0700);
}

static int cmp(const void *a, const void *b) { return strcmp(*(char **)a, *(char **)b); }

static void free_list(prov_t *p) { for (int i = 0; i < p->nlist; i++) free(p->list[i]); free(p->list); p->list = NULL; p->nlist = 0; }

/* The containers of the provider's key set, sorted by name. */
static void load_list(prov_t *p)
{
	char d[PATH_MAX]; free_list(p); set_dir(d, p->machine, p->prov, NULL);
	DIR *dir = opendir(d); struct dirent *e;
	while (dir && (e = readdir(dir))) {
		if (e->d_name[0] == '.') continue;
		p->list = realloc(p->list, (p->nlist + 1) * sizeof *p->list);
		p->list[p->nlist++] = strdup(e->d_name);
	}
	if (dir) closedir(dir);
	qsort(p->list, p->nlist, sizeof *p->list, cmp);
}

static int isdir(const char *d) { struct stat st; return !stat(d, &st) && S_ISDIR(st.st_mode); }

static void file_path(char *out, const char *dir, const char *leaf) { snprintf(out, PATH_MAX, "%s/%s", dir, leaf); }

static BYTE *read_file(const char *path, long *len)
{
	FILE *f = fopen(path, "rb"); if (!f) return NULL;
	fseek(f, 0, SEEK_END); *len = ftell(f); rewind(f);
	BYTE *b = malloc(*len + 1);
	if (fread(b, 1, *len, f) != (size_t)*len) { free(b); b = NULL; }
	fclose(f); return b;
}
static int write_file(const char *path, const void *b, long len)
{
	FILE *f = fopen(path, "wb"); if (!f) return 0;
	int ok = fwrite(b, 1, len, f) == (size_t)len; fclose(f); return ok;
}

BOOL CryptAcquireContextA(HANDLE32 *phProv, const char *cont, const char *prov, DWORD type, DWORD flags)
{
	LOCK init();
	if (flags & ~ACQUIRE_FLAGS) return fail(NTE_BAD_FLAGS);
	int machine = (flags & CRYPT_MACHINE_KEYSET) != 0;
	if (!prov) prov = machine ? machine_def : user_def;
	DWORD ptype; const char *name = find_prov(prov, &ptype);
	if (!name) return fail(NTE_KEYSET_NOT_DEF);
	if (ptype != type) return fail(NTE_PROV_TYPE_NO_MATCH);
	prov_t *p = calloc(1, sizeof *p);
	p->kind = K_PROV; p->refs = 1; p->machine = machine; snprintf(p->prov, 256, "%s", name);
	if ((flags & CRYPT_VERIFYCONTEXT) == CRYPT_VERIFYCONTEXT) p->verify = 1;
	else {
		if (cont && (!*cont || strchr(cont, '/') || cont[0] == '.')) { free(p); return fail(NTE_BAD_KEYSET); }
		if (!cont && !(flags & CRYPT_NEWKEYSET)) {      /* the key set's default container: its first */
			load_list(p);
			if (p->nlist) snprintf(p->name, 256, "%s", p->list[0]);
			free_list(p);
		} else if (cont) snprintf(p->name, 256, "%s", cont);
		if (!p->name[0]) { free(p); return fail(NTE_BAD_KEYSET); }
		set_dir(p->dir, machine, name, p->name);
		int exists = isdir(p->dir);
		if (flags & CRYPT_DELETEKEYSET) {
			if (!exists) { free(p); return fail(NTE_BAD_KEYSET); }
			DIR *d = opendir(p->dir); struct dirent *e; char f[PATH_MAX];
			while ((e = readdir(d))) if (e->d_name[0] != '.') { file_path(f, p->dir, e->d_name); unlink(f); }
			closedir(d); rmdir(p->dir); free(p); *phProv = 0;
			return 1;
		}
		if ((flags & CRYPT_NEWKEYSET) && exists) { free(p); return fail(NTE_EXISTS); }
		if (!(flags & CRYPT_NEWKEYSET) && !exists) { free(p); return fail(NTE_BAD_KEYSET); }
		if (flags & CRYPT_NEWKEYSET) mkdirs(p->dir);
	}
	*phProv = newh(p);
	return 1;
}

BOOL CryptContextAddRef(HANDLE32 h, DWORD *reserved, DWORD flags)
{
	LOCK prov_t *p = geth(h, K_PROV);
	if (!p) return fail(NTE_BAD_UID);
	p->refs++; return 1;
}

BOOL CryptReleaseContext(HANDLE32 h, DWORD flags)
{
	LOCK prov_t *p = geth(h, K_PROV);
	if (!p) return fail(NTE_BAD_UID);
	if (--p->refs == 0) { free_list(p); free(p); tab[h] = NULL; }
	return 1;
}

static BOOL put_str(const char *s, char *out, DWORD *pcb)
{
	DWORD need = strlen(s) + 1;
	if (out && *pcb < need) { *pcb = need; return fail(ERROR_MORE_DATA); }
	if (out) memcpy(out, s, need);
	*pcb = need; return 1;
}

BOOL CryptGetDefaultProviderA(DWORD type, DWORD *reserved, DWORD flags, char *name, DWORD *pcb)
{
	LOCK init();
	if (flags != CRYPT_MACHINE_DEFAULT && flags != CRYPT_USER_DEFAULT) return fail(NTE_BAD_FLAGS);
	const char *d = flags == CRYPT_MACHINE_DEFAULT ? machine_def : user_def; DWORD t;
	if (!find_prov(d, &t) || t != type) return fail(NTE_PROV_TYPE_NOT_DEF);
	return put_str(d, name, pcb);
}

BOOL CryptEnumProvidersA(DWORD index, DWORD *reserved, DWORD flags, DWORD *type, char *name, DWORD *pcb)
{
	LOCK init();
	if (index >= (DWORD)nprovs) return fail(ERROR_NO_MORE_ITEMS);
	*type = provs[index].type;
	return put_str(provs[index].name, name, pcb);
}

static const struct { ALG_ID id; DWORD bits; const char *name; } algs[] = {
	{ CALG_SHA, 160, "SHA-1" }, { CALG_MD5, 128, "MD5" }, { CALG_RSA_SIGN, 1024, "RSA_SIGN" },
	{ CALG_RSA_KEYX, 1024, "RSA_KEYX" }, { CALG_RC2, 128, "RC2" }, { CALG_RC4, 128, "RC4" },
	{ CALG_DES, 56, "DES" }, { CALG_3DES, 168, "3DES" } };

BOOL CryptGetProvParam(HANDLE32 h, DWORD param, BYTE *pb, DWORD *pcb, DWORD flags)
{
	LOCK prov_t *p = geth(h, K_PROV);
	if (!p) return fail(NTE_BAD_UID);
	if (param == PP_ENUMALGS) {
		struct { ALG_ID id; DWORD bits, namelen; char name[20]; } a;
		if (flags & CRYPT_FIRST) p->alg = 0;
		if (p->alg >= (int)(sizeof algs / sizeof *algs)) return fail(ERROR_NO_MORE_ITEMS);
		if (pb && *pcb < sizeof a) { *pcb = sizeof a; return fail(ERROR_MORE_DATA); }
		*pcb = sizeof a;
		if (!pb) return 1;
		memset(&a, 0, sizeof a); a.id = algs[p->alg].id; a.bits = algs[p->alg].bits;
		snprintf(a.name, 20, "%s", algs[p->alg++].name); a.namelen = strlen(a.name) + 1;
		memcpy(pb, &a, sizeof a); return 1;
	}
	if (param == PP_ENUMCONTAINERS) {
		if ((flags & CRYPT_FIRST) || !p->list) { load_list(p); p->idx = 0; }
		if (p->idx >= p->nlist) return fail(ERROR_NO_MORE_ITEMS);
		/* sizing (no buffer) gives the longest name's length; a name handed back sets that name's length */
		DWORD max = 0;
		for (int i = 0; i < p->nlist; i++) if (strlen(p->list[i]) + 1 > max) max = strlen(p->list[i]) + 1;
		if (pb && *pcb < strlen(p->list[p->idx]) + 1) { *pcb = max; return fail(ERROR_MORE_DATA); }
		if (pb) { *pcb = strlen(p->list[p->idx]) + 1; strcpy((char *)pb, p->list[p->idx++]); }
		else *pcb = max;
		return 1;
	}
	if (param == PP_CONTAINER) {
		if (p->verify) return fail(NTE_BAD_KEYSET);
		return put_str(p->name, (char *)pb, pcb);
	}
	return fail(NTE_BAD_TYPE);
}

/* The container PIN: the first one given becomes the container's, later ones must match it. */
BOOL CryptSetProvParam(HANDLE32 h, DWORD param, const BYTE *pb, DWORD flags)
{
	LOCK prov_t *p = geth(h, K_PROV);
	if (!p) return fail(NTE_BAD_UID);
	if (param != PP_KEYEXCHANGE_PIN && param != PP_SIGNATURE_PIN) return fail(NTE_BAD_TYPE);
	if (p->verify) return fail(NTE_BAD_KEYSET);
	if (!pb) return fail(ERROR_INVALID_PARAMETER);
	char f[PATH_MAX]; long len; file_path(f, p->dir, "pin");
	BYTE *old = read_file(f, &len);
	if (!old) return write_file(f, pb, strlen((const char *)pb)) ? 1 : fail(NTE_FAIL);
	int same = len == (long)strlen((const char *)pb) && !memcmp(old, pb, len);
	free(old);
	return same ? 1 : fail(SCARD_W_WRONG_CHV);
}

/* ---- keys ---- */

static ckey_t *new_key(ALG_ID alg) { ckey_t *k = calloc(1, sizeof *k); k->kind = K_KEY; k->alg = alg; return k; }

static void free_key(ckey_t *k)
{
	EVP_PKEY_free(k->pk); EVP_CIPHER_CTX_free(k->cx[0]); EVP_CIPHER_CTX_free(k->cx[1]);
	OPENSSL_cleanse(k->k, sizeof k->k); free(k);
}

static int sym_bytes(ALG_ID alg) { return alg == CALG_DES ? 8 : alg == CALG_3DES ? 24 : 16; }
static int is_sym(ALG_ID a) { return a == CALG_RC2 || a == CALG_RC4 || a == CALG_DES || a == CALG_3DES; }

static ckey_t *load_pair(prov_t *p, DWORD spec)
{
	char f[PATH_MAX], leaf[16]; snprintf(leaf, sizeof leaf, "%u.key", spec); file_path(f, p->dir, leaf);
	FILE *fp = fopen(f, "r"); if (!fp) return NULL;
	EVP_PKEY *pk = PEM_read_PrivateKey_ex(fp, NULL, NULL, NULL, lib, NULL); fclose(fp);
	if (!pk) return NULL;
	ckey_t *k = new_key(spec == AT_KEYEXCHANGE ? CALG_RSA_KEYX : CALG_RSA_SIGN);
	k->pk = pk; k->spec = spec; snprintf(k->dir, PATH_MAX, "%s", p->dir);
	return k;
}

BOOL CryptGenKey(HANDLE32 h, ALG_ID alg, DWORD flags, HANDLE32 *phKey)
{
	LOCK prov_t *p = geth(h, K_PROV);
	if (!p) return fail(NTE_BAD_UID);
	int bits = flags >> 16;
	if (alg == AT_KEYEXCHANGE || alg == CALG_RSA_KEYX || alg == AT_SIGNATURE || alg == CALG_RSA_SIGN) {
		DWORD spec = (alg == AT_KEYEXCHANGE || alg == CALG_RSA_KEYX) ? AT_KEYEXCHANGE : AT_SIGNATURE;
		if (p->verify) return fail(NTE_PERM);
		EVP_PKEY *pk = NULL; EVP_PKEY_CTX *c = EVP_PKEY_CTX_new_from_name(lib, "RSA", NULL);
		int ok = c && EVP_PKEY_keygen_init(c) > 0 && EVP_PKEY_CTX_set_rsa_keygen_bits(c, bits ? bits : 1024) > 0
			&& EVP_PKEY_generate(c, &pk) > 0;
		EVP_PKEY_CTX_free(c);
		if (!ok) return fail(NTE_BAD_FLAGS);
		char f[PATH_MAX], leaf[16]; snprintf(leaf, sizeof leaf, "%u.key", spec); file_path(f, p->dir, leaf);
		FILE *fp = fopen(f, "w");
		if (!fp || !PEM_write_PrivateKey(fp, pk, NULL, NULL, 0, NULL, NULL)) { if (fp) fclose(fp); EVP_PKEY_free(pk); return fail(NTE_FAIL); }
		fclose(fp); chmod(f, 0600);
		snprintf(leaf, sizeof leaf, "%u.cer", spec); file_path(f, p->dir, leaf); unlink(f);
		ckey_t *k = new_key(spec == AT_KEYEXCHANGE ? CALG_RSA_KEYX : CALG_RSA_SIGN);
		k->pk = pk; k->spec = spec; k->exportable = flags & CRYPT_EXPORTABLE; snprintf(k->dir, PATH_MAX, "%s", p->dir);
		*phKey = newh(k); return 1;
	}
	if (!is_sym(alg)) return fail(NTE_BAD_ALGID);
	int len = sym_bytes(alg);
	if (bits && (alg == CALG_RC2 || alg == CALG_RC4)) {
		if (bits < 40 || bits > 128 || bits % 8) return fail(NTE_BAD_FLAGS);
		len = bits / 8;
	} else if (bits && bits != len * 8 && bits != (alg == CALG_DES ? 56 : 168)) return fail(NTE_BAD_FLAGS);
	ckey_t *k = new_key(alg);
	k->klen = len;
	RAND_bytes(k->k, k->klen);
	k->effbits = k->klen * 8; k->exportable = flags & CRYPT_EXPORTABLE;
	*phKey = newh(k); return 1;
}

BOOL CryptGetUserKey(HANDLE32 h, DWORD spec, HANDLE32 *phKey)
{
	LOCK prov_t *p = geth(h, K_PROV);
	if (!p) return fail(NTE_BAD_UID);
	ckey_t *k = p->verify ? NULL : load_pair(p, spec);
	if (!k) return fail(NTE_NO_KEY);
	*phKey = newh(k); return 1;
}

BOOL CryptDestroyKey(HANDLE32 h)
{
	LOCK ckey_t *k = geth(h, K_KEY);
	if (!k) return fail(NTE_BAD_KEY);
	free_key(k); tab[h] = NULL; return 1;
}

static BOOL put_bytes(const void *src, DWORD len, BYTE *pb, DWORD *pcb)
{
	if (pb && *pcb < len) { *pcb = len; return fail(ERROR_MORE_DATA); }
	if (pb) memcpy(pb, src, len);
	*pcb = len; return 1;
}

static long der_len(const BYTE *b)
{
	if (b[0] != 0x30) return -1;
	if (b[1] < 0x80) return 2 + b[1];
	int n = b[1] & 0x7f; long l = 0;
	if (n > 4) return -1;
	for (int i = 0; i < n; i++) l = (l << 8) | b[2 + i];
	return 2 + n + l;
}

BOOL CryptGetKeyParam(HANDLE32 h, DWORD param, BYTE *pb, DWORD *pcb, DWORD flags)
{
	LOCK ckey_t *k = geth(h, K_KEY);
	if (!k) return fail(NTE_BAD_KEY);
	if (param == KP_KEYLEN) { DWORD v = k->pk ? (DWORD)EVP_PKEY_get_bits(k->pk) : (DWORD)k->klen * 8; return put_bytes(&v, 4, pb, pcb); }
	if (param == KP_EFFECTIVE_KEYLEN && is_sym(k->alg)) { DWORD v = k->effbits; return put_bytes(&v, 4, pb, pcb); }
	if (param == KP_CERTIFICATE && k->spec) {
		char f[PATH_MAX], leaf[16]; long len; snprintf(leaf, sizeof leaf, "%d.cer", k->spec); file_path(f, k->dir, leaf);
		BYTE *c = read_file(f, &len);
		if (!c) return fail(SCARD_E_NO_SUCH_CERTIFICATE);
		BOOL r = put_bytes(c, len, pb, pcb); int e = errno; free(c); errno = e;
		return r;
	}
	return fail(NTE_BAD_TYPE);
}

BOOL CryptSetKeyParam(HANDLE32 h, DWORD param, const BYTE *pb, DWORD flags)
{
	LOCK ckey_t *k = geth(h, K_KEY);
	if (!k) return fail(NTE_BAD_KEY);
	if (!pb) return fail(ERROR_INVALID_PARAMETER);
	if (param == KP_EFFECTIVE_KEYLEN && k->alg == CALG_RC2) {
		DWORD v; memcpy(&v, pb, 4);
		if (v < 1 || v > 1024) return fail(NTE_BAD_DATA);
		k->effbits = v; return 1;
	}
	if (param == KP_CERTIFICATE && k->spec) {
		long len = der_len(pb);
		if (len < 0) return fail(CRYPT_E_ASN1_BADTAG);
		char f[PATH_MAX], leaf[16]; snprintf(leaf, sizeof leaf, "%d.cer", k->spec); file_path(f, k->dir, leaf);
		return write_file(f, pb, len) ? 1 : fail(NTE_FAIL);
	}
	return fail(NTE_BAD_TYPE);
}

static void reverse(BYTE *b, size_t n) { for (size_t i = 0; i < n / 2; i++) { BYTE t = b[i]; b[i] = b[n - 1 - i]; b[n - 1 - i] = t; } }

/* RSA with PKCS#1 v1.5 padding: encrypt (public), decrypt (private). */
static int rsa_crypt(EVP_PKEY *pk, int enc, const BYTE *in, size_t inlen, BYTE *out, size_t *outlen)
{
	EVP_PKEY_CTX *c = EVP_PKEY_CTX_new_from_pkey(lib, pk, NULL);
	int ok = c && (enc ? EVP_PKEY_encrypt_init(c) : EVP_PKEY_decrypt_init(c)) > 0
		&& EVP_PKEY_CTX_set_rsa_padding(c, RSA_PKCS1_PADDING) > 0
		&& (enc ? EVP_PKEY_encrypt(c, out, outlen, in, inlen) : EVP_PKEY_decrypt(c, out, outlen, in, inlen)) > 0;
	EVP_PKEY_CTX_free(c); return ok;
}

BOOL CryptExportKey(HANDLE32 h, HANDLE32 hExp, DWORD type, DWORD flags, BYTE *pb, DWORD *pcb)
{
	LOCK ckey_t *k = geth(h, K_KEY);
	if (!k) return fail(NTE_BAD_KEY);
	if (type == SIMPLEBLOB) {
		ckey_t *x = geth(hExp, K_KEY);
		if (!is_sym(k->alg) || !x || !x->pk) return fail(NTE_BAD_KEY);
		if (!k->exportable) return fail(NTE_BAD_KEY_STATE);
		size_t n = EVP_PKEY_get_size(x->pk); DWORD need = sizeof(BLOBHEADER) + 4 + n;
		if (!pb || *pcb < need) { *pcb = need; return pb ? fail(ERROR_MORE_DATA) : 1; }
		BLOBHEADER hd = { SIMPLEBLOB, CUR_BLOB_VERSION, 0, k->alg }; ALG_ID a = CALG_RSA_KEYX;
		memcpy(pb, &hd, sizeof hd); memcpy(pb + sizeof hd, &a, 4);
		if (!rsa_crypt(x->pk, 1, k->k, k->klen, pb + 12, &n)) return fail(NTE_BAD_KEY);
		reverse(pb + 12, n); *pcb = 12 + n; return 1;
	}
	if (type == PUBLICKEYBLOB) {
		if (!k->pk) return fail(NTE_BAD_KEY);
		BIGNUM *n = NULL, *e = NULL;
		EVP_PKEY_get_bn_param(k->pk, OSSL_PKEY_PARAM_RSA_N, &n); EVP_PKEY_get_bn_param(k->pk, OSSL_PKEY_PARAM_RSA_E, &e);
		DWORD mlen = EVP_PKEY_get_size(k->pk), need = sizeof(BLOBHEADER) + sizeof(RSAPUBKEY) + mlen;
		if (pb && *pcb >= need) {
			BLOBHEADER hd = { PUBLICKEYBLOB, CUR_BLOB_VERSION, 0, k->alg };
			RSAPUBKEY rp = { 0x31415352, (DWORD)EVP_PKEY_get_bits(k->pk), (DWORD)BN_get_word(e) };
			memcpy(pb, &hd, sizeof hd); memcpy(pb + sizeof hd, &rp, sizeof rp);
			BN_bn2lebinpad(n, pb + sizeof hd + sizeof rp, mlen);
		}
		BN_free(n); BN_free(e);
		if (pb && *pcb < need) { *pcb = need; return fail(ERROR_MORE_DATA); }
		*pcb = need; return 1;
	}
	return fail(NTE_BAD_TYPE);
}

BOOL CryptImportKey(HANDLE32 h, const BYTE *pb, DWORD len, HANDLE32 hPub, DWORD flags, HANDLE32 *phKey)
{
	LOCK prov_t *p = geth(h, K_PROV);
	if (!p) return fail(NTE_BAD_UID);
	BLOBHEADER hd;
	if (!pb || len < sizeof hd) return fail(NTE_BAD_DATA);
	memcpy(&hd, pb, sizeof hd);
	if (hd.bType == SIMPLEBLOB) {
		ckey_t *x = geth(hPub, K_KEY);
		if (!x || !x->pk || !x->spec) return fail(NTE_BAD_KEY);
		if (!is_sym(hd.aiKeyAlg)) return fail(NTE_BAD_ALGID);
		if (len < 12 + (DWORD)EVP_PKEY_get_size(x->pk)) return fail(NTE_BAD_DATA);
		BYTE ct[1024], pt[1024]; size_t n = len - 12, m = sizeof pt;
		if (n > sizeof ct) return fail(NTE_BAD_DATA);
		memcpy(ct, pb + 12, n); reverse(ct, n);
		if (!rsa_crypt(x->pk, 0, ct, n, pt, &m)) return fail(NTE_BAD_DATA);
		int want = sym_bytes(hd.aiKeyAlg);
		if ((hd.aiKeyAlg == CALG_RC2 || hd.aiKeyAlg == CALG_RC4) ? (m < 5 || m > 16) : (int)m != want) return fail(NTE_BAD_DATA);
		ckey_t *k = new_key(hd.aiKeyAlg);
		memcpy(k->k, pt, m); k->klen = m; k->effbits = m * 8; k->exportable = flags & CRYPT_EXPORTABLE;
		OPENSSL_cleanse(pt, sizeof pt);
		*phKey = newh(k); return 1;
	}
	if (hd.bType == PUBLICKEYBLOB) {
		RSAPUBKEY rp;
		if (len < sizeof hd + sizeof rp) return fail(NTE_BAD_DATA);
		memcpy(&rp, pb + sizeof hd, sizeof rp);
		if (rp.magic != 0x31415352 || len < sizeof hd + sizeof rp + rp.bitlen / 8) return fail(NTE_BAD_DATA);
		BIGNUM *n = BN_lebin2bn(pb + sizeof hd + sizeof rp, rp.bitlen / 8, NULL), *e = BN_new();
		BN_set_word(e, rp.pubexp);
		OSSL_PARAM_BLD *b = OSSL_PARAM_BLD_new();
		OSSL_PARAM_BLD_push_BN(b, OSSL_PKEY_PARAM_RSA_N, n); OSSL_PARAM_BLD_push_BN(b, OSSL_PKEY_PARAM_RSA_E, e);
		OSSL_PARAM *prm = OSSL_PARAM_BLD_to_param(b);
		EVP_PKEY_CTX *c = EVP_PKEY_CTX_new_from_name(lib, "RSA", NULL); EVP_PKEY *pk = NULL;
		int ok = c && EVP_PKEY_fromdata_init(c) > 0 && EVP_PKEY_fromdata(c, &pk, EVP_PKEY_PUBLIC_KEY, prm) > 0;
		EVP_PKEY_CTX_free(c); OSSL_PARAM_free(prm); OSSL_PARAM_BLD_free(b); BN_free(n); BN_free(e);
		if (!ok) return fail(NTE_BAD_DATA);
		ckey_t *k = new_key(hd.aiKeyAlg == CALG_RSA_SIGN ? CALG_RSA_SIGN : CALG_RSA_KEYX); k->pk = pk;
		*phKey = newh(k); return 1;
	}
	return fail(NTE_BAD_TYPE);
}

/* ---- session key encryption: CBC with a zero IV (RC4 as a stream), PKCS#5 padding on the final
   chunk; every other chunk must be whole blocks. The key starts afresh after a final chunk. ---- */

static EVP_CIPHER_CTX *cipher(ckey_t *k, int enc)
{
	if (k->cx[enc]) return k->cx[enc];
	const char *name = k->alg == CALG_RC2 ? "RC2-CBC" : k->alg == CALG_RC4 ? "RC4" : k->alg == CALG_DES ? "DES-CBC" : "DES-EDE3-CBC";
	EVP_CIPHER *ci = EVP_CIPHER_fetch(lib, name, NULL); EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
	BYTE iv[8] = { 0 };
	int ok = ci && EVP_CipherInit_ex2(c, ci, NULL, NULL, enc, NULL) && EVP_CIPHER_CTX_set_key_length(c, k->klen) > 0
		&& (k->alg != CALG_RC2 || EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_SET_RC2_KEY_BITS, k->effbits, NULL) > 0)
		&& EVP_CipherInit_ex2(c, NULL, k->k, iv, enc, NULL) && EVP_CIPHER_CTX_set_padding(c, 0);
	EVP_CIPHER_free(ci);
	if (!ok) { EVP_CIPHER_CTX_free(c); return NULL; }
	return k->cx[enc] = c;
}

static int run(EVP_CIPHER_CTX *c, BYTE *buf, int len)
{
	int n = 0; BYTE *tmp = malloc(len + 16);
	int ok = EVP_CipherUpdate(c, tmp, &n, buf, len) && n == len;
	if (ok) memcpy(buf, tmp, len);
	free(tmp); return ok;
}

BOOL CryptEncrypt(HANDLE32 h, HANDLE32 hHash, BOOL final, DWORD flags, BYTE *pb, DWORD *pcb, DWORD buflen)
{
	LOCK ckey_t *k = geth(h, K_KEY);
	if (!k || !is_sym(k->alg)) return fail(NTE_BAD_KEY);
	if (hHash) return fail(NTE_BAD_HASH);
	DWORD bs = k->alg == CALG_RC4 ? 1 : 8, len = *pcb, need = final && bs > 1 ? len + bs - len % bs : len;
	if (!final && len % bs) return fail(NTE_BAD_DATA);
	if (!pb) { *pcb = need; return 1; }
	if (buflen < need) { *pcb = need; return fail(ERROR_MORE_DATA); }
	for (DWORD i = len; i < need; i++) pb[i] = (BYTE)(need - len);
	EVP_CIPHER_CTX *c = cipher(k, 1);
	if (!c) return fail(NTE_BAD_KEY);
	int ok = run(c, pb, need);
	if (final) { EVP_CIPHER_CTX_free(c); k->cx[1] = NULL; }
	if (!ok) return fail(NTE_FAIL);
	*pcb = need; return 1;
}

BOOL CryptDecrypt(HANDLE32 h, HANDLE32 hHash, BOOL final, DWORD flags, BYTE *pb, DWORD *pcb)
{
	LOCK ckey_t *k = geth(h, K_KEY);
	if (!k || !is_sym(k->alg)) return fail(NTE_BAD_KEY);
	if (hHash) return fail(NTE_BAD_HASH);
	DWORD bs = k->alg == CALG_RC4 ? 1 : 8, len = *pcb;
	if (len % bs || (final && bs > 1 && !len)) return fail(NTE_BAD_DATA);
	EVP_CIPHER_CTX *c = cipher(k, 0);
	if (!c) return fail(NTE_BAD_KEY);
	int ok = run(c, pb, len);
	if (final) { EVP_CIPHER_CTX_free(c); k->cx[0] = NULL; }
	if (!ok) return fail(NTE_FAIL);
	if (final && bs > 1) {
		BYTE pad = pb[len - 1];
		if (!pad || pad > bs) return fail(NTE_BAD_DATA);
		for (DWORD i = len - pad; i < len; i++) if (pb[i] != pad) return fail(NTE_BAD_DATA);
		len -= pad;
	}
	*pcb = len; return 1;
}

BOOL CryptGenRandom(HANDLE32 h, DWORD len, BYTE *pb)
{
	LOCK if (!geth(h, K_PROV)) return fail(NTE_BAD_UID);
	return RAND_bytes(pb, len) == 1 ? 1 : fail(NTE_FAIL);
}

/* ---- hashes and signatures ---- */

static const char *md_name(ALG_ID a)
{
	return a == CALG_MD5 ? "MD5" : a == CALG_SHA ? "SHA1" : a == CALG_MD2 ? "MD2" : a == CALG_SHA_256 ? "SHA256"
		: a == CALG_SHA_384 ? "SHA384" : a == CALG_SHA_512 ? "SHA512" : NULL;
}

BOOL CryptCreateHash(HANDLE32 h, ALG_ID alg, HANDLE32 hKey, DWORD flags, HANDLE32 *phHash)
{
	LOCK if (!geth(h, K_PROV)) return fail(NTE_BAD_UID);
	if (hKey) return fail(NTE_BAD_KEY);
	EVP_MD *md = md_name(alg) ? EVP_MD_fetch(lib, md_name(alg), NULL) : NULL;
	if (!md) return fail(NTE_BAD_ALGID);
	hash_t *x = calloc(1, sizeof *x); x->kind = K_HASH; x->prov = h; x->alg = alg; x->md = EVP_MD_CTX_new();
	EVP_DigestInit_ex2(x->md, md, NULL); EVP_MD_free(md);
	*phHash = newh(x); return 1;
}

BOOL CryptHashData(HANDLE32 h, const BYTE *pb, DWORD len, DWORD flags)
{
	LOCK hash_t *x = geth(h, K_HASH);
	if (!x) return fail(NTE_BAD_HASH);
	if (x->done) return fail(NTE_BAD_HASH_STATE);
	return EVP_DigestUpdate(x->md, pb, len) ? 1 : fail(NTE_FAIL);
}

static void finish(hash_t *x) { if (!x->done) { EVP_DigestFinal_ex(x->md, x->v, &x->vlen); x->done = 1; } }

BOOL CryptGetHashParam(HANDLE32 h, DWORD param, BYTE *pb, DWORD *pcb, DWORD flags)
{
	LOCK hash_t *x = geth(h, K_HASH);
	if (!x) return fail(NTE_BAD_HASH);
	if (param != HP_HASHVAL) return fail(NTE_BAD_TYPE);
	finish(x); return put_bytes(x->v, x->vlen, pb, pcb);
}

/* HP_HASHVAL: a hash value computed elsewhere (of the algorithm's length), to be signed as it is. */
BOOL CryptSetHashParam(HANDLE32 h, DWORD param, const BYTE *pb, DWORD flags)
{
	LOCK hash_t *x = geth(h, K_HASH);
	if (!x) return fail(NTE_BAD_HASH);
	if (param != HP_HASHVAL) return fail(NTE_BAD_TYPE);
	if (!pb) return fail(ERROR_INVALID_PARAMETER);
	x->vlen = EVP_MD_CTX_get_size(x->md); memcpy(x->v, pb, x->vlen); x->done = 1;
	return 1;
}

BOOL CryptDestroyHash(HANDLE32 h)
{
	LOCK hash_t *x = geth(h, K_HASH);
	if (!x) return fail(NTE_BAD_HASH);
	EVP_MD_CTX_free(x->md); free(x); tab[h] = NULL; return 1;
}

static EVP_PKEY_CTX *sig_ctx(hash_t *x, EVP_PKEY *pk, int sign)
{
	EVP_PKEY_CTX *c = EVP_PKEY_CTX_new_from_pkey(lib, pk, NULL);
	EVP_MD *md = EVP_MD_fetch(lib, md_name(x->alg), NULL);
	int ok = c && md && (sign ? EVP_PKEY_sign_init(c) : EVP_PKEY_verify_init(c)) > 0
		&& EVP_PKEY_CTX_set_rsa_padding(c, RSA_PKCS1_PADDING) > 0 && EVP_PKEY_CTX_set_signature_md(c, md) > 0;
	EVP_MD_free(md);
	if (!ok) { EVP_PKEY_CTX_free(c); return NULL; }
	return c;
}

/* PKCS#1 v1.5 signature of the hash with the container's key, little-endian. */
BOOL CryptSignHashA(HANDLE32 h, DWORD spec, const char *desc, DWORD flags, BYTE *pb, DWORD *pcb)
{
	LOCK hash_t *x = geth(h, K_HASH);
	if (!x) return fail(NTE_BAD_HASH);
	prov_t *p = geth(x->prov, K_PROV);
	if (!p) return fail(NTE_BAD_UID);
	ckey_t *k = p->verify ? NULL : load_pair(p, spec);
	if (!k) return fail(NTE_NO_KEY);
	size_t n = EVP_PKEY_get_size(k->pk);
	if (!pb || *pcb < n) { *pcb = n; free_key(k); return pb ? fail(ERROR_MORE_DATA) : 1; }
	finish(x);
	EVP_PKEY_CTX *c = sig_ctx(x, k->pk, 1);
	int ok = c && EVP_PKEY_sign(c, pb, &n, x->v, x->vlen) > 0;
	EVP_PKEY_CTX_free(c); free_key(k);
	if (!ok) return fail(NTE_FAIL);
	reverse(pb, n); *pcb = n; return 1;
}

BOOL CryptVerifySignatureA(HANDLE32 h, const BYTE *sig, DWORD len, HANDLE32 hPub, const char *desc, DWORD flags)
{
	LOCK hash_t *x = geth(h, K_HASH);
	if (!x) return fail(NTE_BAD_HASH);
	ckey_t *k = geth(hPub, K_KEY);
	if (!k || !k->pk) return fail(NTE_BAD_KEY);
	BYTE *s = malloc(len + 1); memcpy(s, sig, len); reverse(s, len);
	finish(x);
	EVP_PKEY_CTX *c = sig_ctx(x, k->pk, 0);
	int ok = c && EVP_PKEY_verify(c, s, len, x->v, x->vlen) == 1;
	EVP_PKEY_CTX_free(c); free(s);
	return ok ? 1 : fail(NTE_BAD_SIGNATURE);
}
