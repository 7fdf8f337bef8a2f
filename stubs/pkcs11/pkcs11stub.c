/* Stands in for the card vendor's PKCS#11 module (eBankSCPKCS11.dll, gclib.dll, ... of the IKnownSmartCards
 * classes). It exports the functions that PKCS11Template declares, with the project's shapes (32-bit CK_ULONG,
 * structures laid out as in Structures.cs), and hands each call on to SoftHSM2 (64-bit CK_ULONG), converting
 * numbers, structures and CK_ULONG-valued attributes both ways.
 * Settings (environment):
 *   PKCS11_STUB_MODULE  module that does the work (default /usr/lib/softhsm/libsofthsm2.so)
 *   PKCS11_STUB_READER  slot description = PC/SC reader name of the card, as a card's module reports its reader
 *                       (default "Virtual PCD 00 00")
 * A slot is listed only when its token is initialised: SoftHSM2's spare empty slot is no card.
 * Like a card's module, it has a token only while pcscd reports a card in that reader: put the card in first
 * (stubs/pcsc.sh start RUNDIR ATRHEX). With no card (or no pcscd) C_GetSlotList(CK_TRUE) leaves the slot
 * out, C_GetSlotInfo clears CKF_TOKEN_PRESENT and C_GetTokenInfo, C_InitToken and C_OpenSession give
 * CKR_TOKEN_NOT_PRESENT. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <PCSC/pcsclite.h>

typedef unsigned long UL;	/* SoftHSM2's CK_ULONG */
typedef uint32_t U32;		/* the project's CK_ULONG */
typedef struct { U32 type; void *pValue; U32 len; } A32;
typedef struct { UL type; void *pValue; UL len; } A64;
typedef struct { U32 mech; void *p; U32 len; } M32;
typedef struct { UL mech; void *p; UL len; } M64;
typedef struct { uint8_t desc[64], man[32]; U32 flags; uint8_t hw[2], fw[2]; } SLOT32;
typedef struct { uint8_t desc[64], man[32]; UL flags; uint8_t hw[2], fw[2]; } SLOT64;
typedef struct { uint8_t label[32], man[32], model[16], serial[16]; U32 flags, n[10]; uint8_t hw[2], fw[2], utc[16]; } TOK32;
typedef struct { uint8_t label[32], man[32], model[16], serial[16]; UL flags, n[10]; uint8_t hw[2], fw[2], utc[16]; } TOK64;
typedef struct { U32 slot, state, flags, err; } SES32;
typedef struct { UL slot, state, flags, err; } SES64;
typedef struct { void *f[4]; U32 flags; void *reserved; } INIT32;
typedef struct { void *f[4]; UL flags; void *reserved; } INIT64;

#define CKR_GENERAL_ERROR 5
#define CKR_HOST_MEMORY 2
#define CKR_BUFFER_TOO_SMALL 0x150
#define CKR_TOKEN_NOT_PRESENT 0xE0
#define CKF_TOKEN_PRESENT 1
#define CKF_TOKEN_INITIALIZED 0x400

static void *lib;

static void *next_fn(const char *name)
{
	if (!lib) {
		const char *m = getenv("PKCS11_STUB_MODULE");
		lib = dlopen(m && *m ? m : "/usr/lib/softhsm/libsofthsm2.so", RTLD_NOW | RTLD_LOCAL);
		if (!lib) return NULL;
	}
	return dlsym(lib, name);
}

/* declares `next`, SoftHSM2's function of the same name */
#define NEXT(name, ...) UL (*next)(__VA_ARGS__) = next_fn(#name); if (!next) return CKR_GENERAL_ERROR

static const char *reader(void)
{
	const char *r = getenv("PKCS11_STUB_READER");
	return r && *r ? r : "Virtual PCD 00 00";
}

/* 1 while pcscd reports a card in the reader; pcsc-lite is reached through its own handle, as in winscard.c */
static int card_in(void)
{
	static void *pcsc;
	if (!pcsc && !(pcsc = dlopen("libpcsclite.so.1", RTLD_NOW | RTLD_LOCAL))) return 0;
	LONG (*establish)(DWORD, const void *, const void *, SCARDCONTEXT *) = dlsym(pcsc, "SCardEstablishContext");
	LONG (*status)(SCARDCONTEXT, DWORD, SCARD_READERSTATE *, DWORD) = dlsym(pcsc, "SCardGetStatusChange");
	LONG (*release)(SCARDCONTEXT) = dlsym(pcsc, "SCardReleaseContext");
	SCARDCONTEXT cx;
	SCARD_READERSTATE rs = { .szReader = reader(), .dwCurrentState = SCARD_STATE_UNAWARE };
	if (!establish || !status || !release || establish(SCARD_SCOPE_SYSTEM, NULL, NULL, &cx) != SCARD_S_SUCCESS) return 0;
	LONG rv = status(cx, 0, &rs, 1);
	release(cx);
	return rv == SCARD_S_SUCCESS && (rs.dwEventState & SCARD_STATE_PRESENT);
}

static U32 to32(UL v) { return v > 0xFFFFFFFFul ? 0xFFFFFFFFu : (U32)v; }	/* CK_UNAVAILABLE_INFORMATION stays itself */

/* attribute types whose value is a CK_ULONG (4 bytes for the project, 8 for SoftHSM2) */
static int ulong_attr(U32 t)
{
	static const U32 types[] = { 0x0, 0x80, 0x87, 0x88, 0x8C, 0x100, 0x121, 0x133, 0x134, 0x160, 0x161, 0x166, 0x300, 0x500 };
	for (size_t i = 0; i < sizeof types / sizeof *types; i++)
		if (types[i] == t) return 1;
	return 0;
}

/* 32-bit template -> 64-bit one; CK_ULONG values go through vals (n+1 entries each) */
static A64 *widen(const A32 *t, U32 n, UL **vals)
{
	A64 *a = calloc(n + 1, sizeof *a);
	*vals = calloc(n + 1, sizeof **vals);
	if (!a || !*vals) { free(a); free(*vals); return NULL; }
	for (U32 i = 0; i < n; i++) {
		a[i].type = t[i].type; a[i].pValue = t[i].pValue; a[i].len = t[i].len;
		if (ulong_attr(t[i].type) && t[i].len == 4) {
			if (t[i].pValue) (*vals)[i] = *(U32 *)t[i].pValue, a[i].pValue = &(*vals)[i];
			a[i].len = sizeof(UL);
		}
	}
	return a;
}

static int32_t with_template(int what, UL h, UL o, A32 *t, U32 n, U32 *ph)
{
	UL *vals, hObj = 0;
	int32_t rv;
	A64 *a = widen(t, n, &vals);
	if (!a) return CKR_HOST_MEMORY;
	if (what == 0) { NEXT(C_FindObjectsInit, UL, A64 *, UL); rv = next(h, a, n); }
	else if (what == 1) { NEXT(C_SetAttributeValue, UL, UL, A64 *, UL); rv = next(h, o, a, n); }
	else { NEXT(C_CreateObject, UL, A64 *, UL, UL *); rv = next(h, a, n, &hObj); if (ph) *ph = to32(hObj); }
	free(a); free(vals);
	return rv;
}

int32_t C_Initialize(INIT32 *args)
{
	NEXT(C_Initialize, INIT64 *);
	if (!args) return next(NULL);
	INIT64 a = { { args->f[0], args->f[1], args->f[2], args->f[3] }, args->flags, args->reserved };
	return next(&a);
}

int32_t C_Finalize(void *reserved) { NEXT(C_Finalize, void *); return next(reserved); }

int32_t C_GetSlotList(uint8_t present, U32 *list, U32 *count)
{
	NEXT(C_GetSlotList, uint8_t, UL *, UL *);
	UL (*info)(UL, TOK64 *) = next_fn("C_GetTokenInfo");
	UL n = 0, k = 0;
	if (!info) return CKR_GENERAL_ERROR;
	if (present && !card_in()) { *count = 0; return 0; }
	int32_t rv = next(present, NULL, &n);
	if (rv) return rv;
	UL *all = calloc(n + 1, sizeof *all);
	if (!all) return CKR_HOST_MEMORY;
	rv = next(present, all, &n);
	for (UL i = 0; !rv && i < n; i++) {
		TOK64 t;
		if (info(all[i], &t) || !(t.flags & CKF_TOKEN_INITIALIZED)) continue;
		if (list && k < *count) list[k] = (U32)all[i];
		k++;
	}
	free(all);
	if (!rv && list && k > *count) rv = CKR_BUFFER_TOO_SMALL;
	if (!rv || rv == CKR_BUFFER_TOO_SMALL) *count = (U32)k;
	return rv;
}

int32_t C_GetSlotInfo(U32 slot, SLOT32 *p)
{
	NEXT(C_GetSlotInfo, UL, SLOT64 *);
	SLOT64 s;
	int32_t rv = next(slot, &s);
	if (rv) return rv;
	const char *r = reader();
	size_t l = strlen(r) < 64 ? strlen(r) : 64;
	memset(p->desc, ' ', 64);
	memcpy(p->desc, r, l);
	memcpy(p->man, s.man, 32);
	p->flags = to32(s.flags) & (card_in() ? ~0u : ~(U32)CKF_TOKEN_PRESENT);
	memcpy(p->hw, s.hw, 2); memcpy(p->fw, s.fw, 2);
	return 0;
}

/* A card locks its user PIN after 3 wrong entries in a row (SoftHSM2 never does). The count is kept with the
 * token, in <tokendir>/<serial number>.pin-fails beside SoftHSM2's token folders, so that a new load of the
 * module and a new process see it; the right PIN or a new PIN from the SO (C_InitPIN) resets it.
 * C_GetTokenInfo reports the state. */
static int fails_file(UL slot, char *path, size_t size)
{
	UL (*info)(UL, TOK64 *) = next_fn("C_GetTokenInfo");
	const char *conf = getenv("SOFTHSM2_CONF");
	char line[1024], dir[1024] = "";
	TOK64 t;
	if (!info || info(slot, &t)) return 0;
	FILE *f = fopen(conf && *conf ? conf : "/etc/softhsm/softhsm2.conf", "r");
	while (f && fgets(line, sizeof line, f))
		if (sscanf(line, " directories.tokendir = %1023[^\r\n]", dir) == 1) break;
	if (f) fclose(f);
	size_t d = strlen(dir), n = 16;
	while (d && dir[d - 1] == ' ') dir[--d] = 0;
	while (n && t.serial[n - 1] == ' ') n--;
	return d && snprintf(path, size, "%s/%.*s.pin-fails", dir, (int)n, t.serial) < (int)size;
}

static int get_fails(UL slot)
{
	char path[1200];
	int fails = 0;
	FILE *f = fails_file(slot, path, sizeof path) ? fopen(path, "r") : NULL;
	if (f && fscanf(f, "%d", &fails) != 1) fails = 0;
	if (f) fclose(f);
	return fails;
}

static void set_fails(UL slot, int fails)
{
	char path[1200];
	FILE *f = fails_file(slot, path, sizeof path) ? fopen(path, "w") : NULL;
	if (f) fprintf(f, "%d\n", fails), fclose(f);
}

static UL slot_of(U32 h)
{
	UL (*info)(UL, SES64 *) = next_fn("C_GetSessionInfo");
	SES64 s;
	return info && !info(h, &s) ? s.slot : (UL)-1;
}

int32_t C_GetTokenInfo(U32 slot, TOK32 *p)
{
	NEXT(C_GetTokenInfo, UL, TOK64 *);
	TOK64 t;
	if (!card_in()) return CKR_TOKEN_NOT_PRESENT;
	int32_t rv = next(slot, &t);
	if (rv) return rv;
	memcpy(p->label, t.label, 96);	/* label, manufacturerID, model, serialNumber */
	p->flags = to32(t.flags);
	int fails = get_fails(slot);
	if (fails >= 2) p->flags |= fails >= 3 ? 0x40000 : 0x20000;	/* CKF_USER_PIN_LOCKED, _FINAL_TRY */
	for (int i = 0; i < 10; i++) p->n[i] = to32(t.n[i]);
	memcpy(p->hw, t.hw, 2); memcpy(p->fw, t.fw, 2); memcpy(p->utc, t.utc, 16);
	return 0;
}

int32_t C_InitToken(U32 slot, uint8_t *pin, U32 len, uint8_t *label)
{
	NEXT(C_InitToken, UL, uint8_t *, UL, uint8_t *);
	return card_in() ? next(slot, pin, len, label) : CKR_TOKEN_NOT_PRESENT;
}
int32_t C_InitPIN(U32 h, uint8_t *pin, U32 len)
{
	NEXT(C_InitPIN, UL, uint8_t *, UL);
	int32_t rv = next(h, pin, len);
	if (!rv) set_fails(slot_of(h), 0);
	return rv;
}
int32_t C_SetPIN(U32 h, uint8_t *o, U32 ol, uint8_t *n, U32 nl) { NEXT(C_SetPIN, UL, uint8_t *, UL, uint8_t *, UL); return next(h, o, ol, n, nl); }

/* notify is a 32-bit number in the project's declaration, no usable callback here */
int32_t C_OpenSession(U32 slot, U32 flags, void *app, U32 notify, U32 *ph)
{
	NEXT(C_OpenSession, UL, UL, void *, void *, UL *);
	UL h = 0;
	if (!card_in()) return CKR_TOKEN_NOT_PRESENT;
	int32_t rv = next(slot, flags, app, NULL, &h);
	if (!rv) *ph = to32(h);
	return rv;
}

int32_t C_CloseSession(U32 h) { NEXT(C_CloseSession, UL); return next(h); }
int32_t C_CloseAllSessions(U32 slot) { NEXT(C_CloseAllSessions, UL); return next(slot); }
int32_t C_Login(U32 h, U32 user, uint8_t *pin, U32 len)
{
	NEXT(C_Login, UL, UL, uint8_t *, UL);
	UL slot = slot_of(h);
	int fails = user == 1 ? get_fails(slot) : 0;
	if (fails >= 3) return 0xA4;	/* CKR_PIN_LOCKED */
	int32_t rv = next(h, user, pin, len);
	if (user == 1 && (rv == 0xA0 || (!rv && fails))) set_fails(slot, rv ? fails + 1 : 0);	/* CKR_PIN_INCORRECT */
	return rv;
}
int32_t C_Logout(U32 h) { NEXT(C_Logout, UL); return next(h); }

int32_t C_GetSessionInfo(U32 h, SES32 *p)
{
	NEXT(C_GetSessionInfo, UL, SES64 *);
	SES64 s;
	int32_t rv = next(h, &s);
	if (!rv) p->slot = to32(s.slot), p->state = to32(s.state), p->flags = to32(s.flags), p->err = to32(s.err);
	return rv;
}

int32_t C_FindObjectsInit(U32 h, A32 *t, U32 n) { return with_template(0, h, 0, t, n, NULL); }
int32_t C_SetAttributeValue(U32 h, U32 o, A32 *t, U32 n) { return with_template(1, h, o, t, n, NULL); }
int32_t C_CreateObject(U32 h, A32 *t, U32 n, U32 *ph) { return with_template(2, h, 0, t, n, ph); }

int32_t C_FindObjects(U32 h, U32 *objs, U32 max, U32 *count)
{
	NEXT(C_FindObjects, UL, UL *, UL, UL *);
	UL *o = calloc(max + 1, sizeof *o), c = 0;
	if (!o) return CKR_HOST_MEMORY;
	int32_t rv = next(h, o, max, &c);
	if (!rv) {
		for (UL i = 0; i < c; i++) objs[i] = to32(o[i]);
		*count = (U32)c;
	}
	free(o);
	return rv;
}

int32_t C_FindObjectsFinal(U32 h) { NEXT(C_FindObjectsFinal, UL); return next(h); }

int32_t C_GetAttributeValue(U32 h, U32 o, A32 *t, U32 n)
{
	NEXT(C_GetAttributeValue, UL, UL, A64 *, UL);
	UL *vals;
	A64 *a = widen(t, n, &vals);	/* a 4-byte CK_ULONG buffer is read into vals, then narrowed */
	if (!a) return CKR_HOST_MEMORY;
	int32_t rv = next(h, o, a, n);
	for (U32 i = 0; i < n; i++) {
		if (ulong_attr(t[i].type) && a[i].len == sizeof(UL)) {
			if (t[i].pValue && a[i].pValue == &vals[i]) *(U32 *)t[i].pValue = to32(vals[i]);
			t[i].len = 4;
		} else
			t[i].len = to32(a[i].len);
	}
	free(a); free(vals);
	return rv;
}

int32_t C_DestroyObject(U32 h, U32 o) { NEXT(C_DestroyObject, UL, UL); return next(h, o); }

static void widen_mech(const M32 *m, M64 *w) { w->mech = m->mech; w->p = m->p; w->len = m->len; }

int32_t C_GenerateKeyPair(U32 h, M32 *m, A32 *pub, U32 npub, A32 *priv, U32 npriv, int32_t *hpub, int32_t *hpriv)
{
	NEXT(C_GenerateKeyPair, UL, M64 *, A64 *, UL, A64 *, UL, UL *, UL *);
	M64 w;
	UL *v1, *v2, k1 = 0, k2 = 0;
	int32_t rv = CKR_HOST_MEMORY;
	widen_mech(m, &w);
	A64 *a1 = widen(pub, npub, &v1), *a2 = a1 ? widen(priv, npriv, &v2) : NULL;
	if (a2) {
		rv = next(h, &w, a1, npub, a2, npriv, &k1, &k2);
		if (!rv) *hpub = (int32_t)k1, *hpriv = (int32_t)k2;
		free(a2); free(v2);
	}
	if (a1) free(a1), free(v1);
	return rv;
}

int32_t C_SignInit(U32 h, M32 *m, U32 key)
{
	NEXT(C_SignInit, UL, M64 *, UL);
	M64 w;
	widen_mech(m, &w);
	return next(h, &w, key);
}

int32_t C_Sign(U32 h, uint8_t *data, U32 len, uint8_t *sig, U32 *siglen)
{
	NEXT(C_Sign, UL, uint8_t *, UL, uint8_t *, UL *);
	UL l = *siglen;
	int32_t rv = next(h, data, len, sig, &l);
	*siglen = to32(l);
	return rv;
}

/* Pkcs11Interop (the signing library stand-in) takes the functions from C_GetFunctionList: the standard
 * CK_FUNCTION_LIST (version, then 68 pointers in PKCS#11 v2.20 order); those not here say not supported. */
static int32_t not_supported(void) { return 0x54; }	/* CKR_FUNCTION_NOT_SUPPORTED */
int32_t C_GetFunctionList(void **pp);
#define NS (void *)not_supported
static struct { uint8_t major, minor; void *f[68]; } function_list = { 2, 20, {
	C_Initialize, C_Finalize, NS, C_GetFunctionList, C_GetSlotList, C_GetSlotInfo, C_GetTokenInfo, NS, NS,
	C_InitToken, C_InitPIN, C_SetPIN, C_OpenSession, C_CloseSession, C_CloseAllSessions, C_GetSessionInfo, NS, NS,
	C_Login, C_Logout, C_CreateObject, NS, C_DestroyObject, NS, C_GetAttributeValue, C_SetAttributeValue,
	C_FindObjectsInit, C_FindObjects, C_FindObjectsFinal, NS, NS, NS, NS, NS, NS, NS, NS, NS, NS, NS, NS, NS,
	C_SignInit, C_Sign, NS, NS, NS, NS, NS, NS, NS, NS, NS, NS, NS, NS, NS, NS, NS, C_GenerateKeyPair,
	NS, NS, NS, NS, NS, NS, NS, NS } };

int32_t C_GetFunctionList(void **pp)
{
	if (!pp) return 7;	/* CKR_ARGUMENTS_BAD */
	*pp = &function_list;
	return 0;
}
