/* Stand-in for winscard.dll (Windows PC/SC): exports the functions Winscard.cs imports, with the
 * Windows sizes (DWORD 4 bytes, 64-byte SCARD_READERSTATE with a 36-byte ATR), and hands each call
 * on to pcsc-lite (libpcsclite), whose 64-bit DWORD is 8 bytes. Buffers asked for with
 * SCARD_AUTOALLOCATE are allocated here and freed by SCardFreeMemory. SCARD_ATTR_ATR_STRING is
 * answered from SCardStatus when the reader driver lacks it. pcsc-lite exports the same names, so
 * its functions are reached through dlsym on its own handle. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <PCSC/pcsclite.h>
#include <PCSC/reader.h>

typedef uint32_t WDWORD;
#define W_AUTOALLOCATE 0xFFFFFFFFu
#define EXPORT __attribute__((visibility("default")))

typedef struct {
	const char *szReader;
	void *pvUserData;
	WDWORD dwCurrentState;
	WDWORD dwEventState;
	WDWORD cbAtr;
	unsigned char rgbAtr[36];
} W_READERSTATE;

static void *pcsc;

static void *fn(const char *name)
{
	if (!pcsc)
		pcsc = dlopen("libpcsclite.so.1", RTLD_NOW | RTLD_LOCAL);
	return pcsc ? dlsym(pcsc, name) : NULL;
}

#define CALL(name, type) ((type)fn(#name))

/* Hands data out the Windows way: NULL buffer gives the length, SCARD_AUTOALLOCATE gives a new
 * buffer through the pointer, a short buffer gives SCARD_E_INSUFFICIENT_BUFFER. */
static WDWORD put(void *dst, WDWORD *pcb, const void *src, size_t n)
{
	if (dst == NULL) {
		*pcb = (WDWORD)n;
		return SCARD_S_SUCCESS;
	}
	if (*pcb == W_AUTOALLOCATE) {
		void *p = malloc(n ? n : 1);
		if (!p)
			return (WDWORD)SCARD_E_NO_MEMORY;
		memcpy(p, src, n);
		*(void **)dst = p;
		*pcb = (WDWORD)n;
		return SCARD_S_SUCCESS;
	}
	if (*pcb < n) {
		*pcb = (WDWORD)n;
		return (WDWORD)SCARD_E_INSUFFICIENT_BUFFER;
	}
	memcpy(dst, src, n);
	*pcb = (WDWORD)n;
	return SCARD_S_SUCCESS;
}

EXPORT WDWORD SCardEstablishContext(WDWORD dwScope, const void *r1, const void *r2, intptr_t *phContext)
{
	SCARDCONTEXT ctx = 0;
	LONG rc = CALL(SCardEstablishContext, LONG (*)(DWORD, LPCVOID, LPCVOID, LPSCARDCONTEXT))(dwScope, r1, r2, &ctx);
	*phContext = (intptr_t)ctx;
	return (WDWORD)rc;
}

EXPORT WDWORD SCardReleaseContext(intptr_t hContext)
{
	return (WDWORD)CALL(SCardReleaseContext, LONG (*)(SCARDCONTEXT))((SCARDCONTEXT)hContext);
}

EXPORT WDWORD SCardFreeMemory(intptr_t hContext, void *pvMem)
{
	(void)hContext;
	free(pvMem);
	return SCARD_S_SUCCESS;
}

EXPORT WDWORD SCardListReadersA(intptr_t hContext, const char *mszGroups, char *mszReaders, WDWORD *pcchReaders)
{
	LONG (*list)(SCARDCONTEXT, LPCSTR, LPSTR, LPDWORD) = CALL(SCardListReaders, LONG (*)(SCARDCONTEXT, LPCSTR, LPSTR, LPDWORD));
	DWORD n = 0;
	LONG rc = list((SCARDCONTEXT)hContext, mszGroups, NULL, &n);
	if (rc != SCARD_S_SUCCESS)
		return (WDWORD)rc;
	char *buf = malloc(n);
	if (!buf)
		return (WDWORD)SCARD_E_NO_MEMORY;
	rc = list((SCARDCONTEXT)hContext, mszGroups, buf, &n);
	WDWORD wrc = rc == SCARD_S_SUCCESS ? put(mszReaders, pcchReaders, buf, n) : (WDWORD)rc;
	free(buf);
	return wrc;
}

EXPORT WDWORD SCardConnectA(intptr_t hContext, const char *szReader, WDWORD dwShareMode, WDWORD dwPreferredProtocols,
	intptr_t *phCard, WDWORD *pdwActiveProtocol)
{
	SCARDHANDLE card = 0;
	DWORD proto = 0;
	LONG rc = CALL(SCardConnect, LONG (*)(SCARDCONTEXT, LPCSTR, DWORD, DWORD, LPSCARDHANDLE, LPDWORD))(
		(SCARDCONTEXT)hContext, szReader, dwShareMode, dwPreferredProtocols, &card, &proto);
	*phCard = rc == SCARD_S_SUCCESS ? (intptr_t)card : 0;
	*pdwActiveProtocol = (WDWORD)proto;
	return (WDWORD)rc;
}

EXPORT WDWORD SCardDisconnect(intptr_t hCard, WDWORD dwDisposition)
{
	return (WDWORD)CALL(SCardDisconnect, LONG (*)(SCARDHANDLE, DWORD))((SCARDHANDLE)hCard, dwDisposition);
}

EXPORT WDWORD SCardGetAttrib(intptr_t hCard, WDWORD dwAttrId, unsigned char *pbAttr, WDWORD *pcbAttrLen)
{
	unsigned char *buf = malloc(MAX_BUFFER_SIZE_EXTENDED);
	DWORD n = MAX_BUFFER_SIZE_EXTENDED;
	if (!buf)
		return (WDWORD)SCARD_E_NO_MEMORY;
	LONG rc = CALL(SCardGetAttrib, LONG (*)(SCARDHANDLE, DWORD, LPBYTE, LPDWORD))((SCARDHANDLE)hCard, dwAttrId, buf, &n);
	if (rc != SCARD_S_SUCCESS && dwAttrId == SCARD_ATTR_ATR_STRING) {
		DWORD state, proto, len = 0;
		n = MAX_ATR_SIZE;
		rc = CALL(SCardStatus, LONG (*)(SCARDHANDLE, LPSTR, LPDWORD, LPDWORD, LPDWORD, LPBYTE, LPDWORD))(
			(SCARDHANDLE)hCard, NULL, &len, &state, &proto, buf, &n);
	}
	WDWORD wrc = rc == SCARD_S_SUCCESS ? put(pbAttr, pcbAttrLen, buf, n) : (WDWORD)rc;
	free(buf);
	return wrc;
}

EXPORT WDWORD SCardGetStatusChangeA(intptr_t hContext, WDWORD dwTimeout, W_READERSTATE *rgReaderStates, WDWORD cReaders)
{
	SCARD_READERSTATE *rs = calloc(cReaders ? cReaders : 1, sizeof(SCARD_READERSTATE));
	if (!rs)
		return (WDWORD)SCARD_E_NO_MEMORY;
	for (WDWORD i = 0; i < cReaders; i++) {
		rs[i].szReader = rgReaderStates[i].szReader;
		rs[i].pvUserData = rgReaderStates[i].pvUserData;
		rs[i].dwCurrentState = rgReaderStates[i].dwCurrentState;
	}
	DWORD timeout = dwTimeout == 0xFFFFFFFFu ? INFINITE : dwTimeout;
	LONG rc = CALL(SCardGetStatusChange, LONG (*)(SCARDCONTEXT, DWORD, SCARD_READERSTATE *, DWORD))(
		(SCARDCONTEXT)hContext, timeout, rs, cReaders);
	for (WDWORD i = 0; (rc == SCARD_S_SUCCESS || rc == SCARD_E_TIMEOUT) && i < cReaders; i++) {
		WDWORD n = rs[i].cbAtr < sizeof rgReaderStates[i].rgbAtr ? (WDWORD)rs[i].cbAtr : (WDWORD)sizeof rgReaderStates[i].rgbAtr;
		rgReaderStates[i].dwEventState = (WDWORD)rs[i].dwEventState;
		rgReaderStates[i].cbAtr = n;
		memcpy(rgReaderStates[i].rgbAtr, rs[i].rgbAtr, n);
	}
	free(rs);
	return (WDWORD)rc;
}
