/* Stand-in for the Windows CryptoAPI (advapi32.dll, crypt32.dll) on Linux: types, values and the
   advapi32 entry points that crypt32.c calls. Windows DWORD = 32 bits; the project passes crypto
   handles as 32-bit ints; structures have the 64-bit pointer layout the C# callers marshal. */
#ifndef CAPI_H
#define CAPI_H
#include <stdint.h>
#include <errno.h>

typedef uint32_t DWORD;
typedef uint32_t ALG_ID;
typedef int BOOL;
typedef unsigned char BYTE;
typedef int HANDLE32;

#define PROV_RSA_FULL 1
#define CALG_MD2 0x8001
#define CALG_MD5 0x8003
#define CALG_SHA 0x8004
#define CALG_SHA_256 0x800C
#define CALG_SHA_384 0x800D
#define CALG_SHA_512 0x800E
#define CALG_RSA_SIGN 0x2400
#define CALG_RSA_KEYX 0xA400
#define CALG_DES 0x6601
#define CALG_RC2 0x6602
#define CALG_3DES 0x6603
#define CALG_RC4 0x6801
#define AT_KEYEXCHANGE 1
#define AT_SIGNATURE 2
#define SIMPLEBLOB 1
#define PUBLICKEYBLOB 6
#define CUR_BLOB_VERSION 2

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_CALL_NOT_IMPLEMENTED 120
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define NTE_BAD_UID 0x80090001
#define NTE_BAD_HASH 0x80090002
#define NTE_BAD_KEY 0x80090003
#define NTE_BAD_LEN 0x80090004
#define NTE_BAD_DATA 0x80090005
#define NTE_BAD_SIGNATURE 0x80090006
#define NTE_BAD_ALGID 0x80090008
#define NTE_BAD_FLAGS 0x80090009
#define NTE_BAD_TYPE 0x8009000A
#define NTE_BAD_KEY_STATE 0x8009000B
#define NTE_BAD_HASH_STATE 0x8009000C
#define NTE_NO_KEY 0x8009000D
#define NTE_EXISTS 0x8009000F
#define NTE_PERM 0x80090010
#define NTE_BAD_KEYSET 0x80090016
#define NTE_PROV_TYPE_NOT_DEF 0x80090017
#define NTE_KEYSET_NOT_DEF 0x80090019
#define NTE_PROV_TYPE_NO_MATCH 0x8009001B
#define NTE_FAIL 0x80090020
#define SCARD_E_NO_SUCH_CERTIFICATE 0x8010002C
#define SCARD_W_WRONG_CHV 0x8010006B
#define CRYPT_E_NOT_FOUND 0x80092004
#define CRYPT_E_EXISTS 0x80092005
#define CRYPT_E_ASN1_BADTAG 0x8009310B

/* Marshal.GetLastWin32Error after a SetLastError=true call reads errno under Mono. */
static inline BOOL fail(DWORD e) { errno = (int)e; return 0; }

typedef struct { BYTE bType, bVersion; uint16_t reserved; ALG_ID aiKeyAlg; } BLOBHEADER;
typedef struct { DWORD magic, bitlen, pubexp; } RSAPUBKEY;

BOOL CryptGetUserKey(HANDLE32 hProv, DWORD dwKeySpec, HANDLE32 *phUserKey);
BOOL CryptDestroyKey(HANDLE32 hKey);
BOOL CryptExportKey(HANDLE32 hKey, HANDLE32 hExpKey, DWORD dwBlobType, DWORD dwFlags, BYTE *pbData, DWORD *pdwDataLen);
BOOL CryptImportKey(HANDLE32 hProv, const BYTE *pbData, DWORD dwDataLen, HANDLE32 hPubKey, DWORD dwFlags, HANDLE32 *phKey);
#endif
