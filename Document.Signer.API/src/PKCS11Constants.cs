/*
 * Gathers PKCS#11 numeric identifiers as UInt32 and byte constants for calls into a native token
 * library: mechanism types (CKM_), attribute types (CKA_), session, slot and token flags (CKF_),
 * object classes, return codes, user types, booleans and certificate types. Each group is its own
 * numbering space, so one number such as 0 means different things depending on which argument or
 * field receives it. Several names are aliases that share one value. Because they are const, the
 * values are compiled into the code that uses them, so a changed value takes effect only after
 * those callers are rebuilt.
 */
using System;

namespace Document.Signer.API
{
    /// <summary>
    /// This class contains constants which will be used 
    /// when calling PKCS#11 API in an unmanaged library.
    /// </summary>
    public sealed class PKCS11Constants
    {
        // CK_MECHANISM_TYPE; key generation; RSA
        public const UInt32 CKM_RSA_PKCS_KEY_PAIR_GEN = 0x00000000;

        // signature; RSA
        public const UInt32 CKM_RSA_PKCS = 0x00000001;
        /// <summary>
        /// Raw RSA with no padding: the input block must already be as long as the modulus.
        /// CKM_RSA_PKCS at 0x01 instead applies PKCS #1 v1.5 padding to a caller-supplied
        /// DigestInfo.
        /// </summary>
        public const UInt32 CKM_RSA_X_509 = 0x00000003;
        /// <summary>
        /// The hash-and-sign mechanisms let the token hash the data itself, so the caller passes
        /// the whole message rather than a digest.
        /// </summary>
        public const UInt32 CKM_MD5_RSA_PKCS = 0x00000005;
        public const UInt32 CKM_SHA1_RSA_PKCS = 0x00000006;
        /// <summary>
        /// PSS mechanisms need a PSS parameter structure (hash, MGF and salt length) passed with
        /// the mechanism; without it the token rejects the call.
        /// </summary>
        public const UInt32 CKM_RSA_PKCS_PSS = 0x0000000D;
        public const UInt32 CKM_SHA1_RSA_PKCS_PSS = 0x0000000E;

        // RIPE-MD 128 with RSA
        public const UInt32 CKM_RIPEMD128_RSA_PKCS = 0x00000007;
        // RIPE-MD 160 with RSA
        public const UInt32 CKM_RIPEMD160_RSA_PKCS = 0x00000008;
        // PKCS #1 v2.0 encryption scheme
        public const UInt32 CKM_RSA_PKCS_OAEP = 0x00000009;

        // encryption; RSA
        public const UInt32 CKM_RSA_X9_31_KEY_PAIR_GEN = 0x0000000A; // X9.3x RSA key pair
        /// <summary>
        /// The X9.31 values 0x0A to 0x0C sit between OAEP (0x09) and PSS (0x0D) in the RSA range.
        /// </summary>
        public const UInt32 CKM_RSA_X9_31 = 0x0000000B; // encrypt; RSA_X9_31
        public const UInt32 CKM_SHA1_RSA_X9_31 = 0x0000000C; // signature; SHA-1/RSA X9.31
        /// <summary>
        /// Value 0x02 is listed out of numeric order; the list is not sorted, so search by value
        /// before adding a new constant to avoid a silent duplicate.
        /// </summary>
        public const UInt32 CKM_RSA_9796 = 0x00000002; // encrypt; RSA 9796

        // signature; DSA
        public const UInt32 CKM_DSA_KEY_PAIR_GEN = 0x00000010;
        /// <summary>
        /// Plain DSA signs a digest the caller has already computed, while CKM_DSA_SHA1 below
        /// hashes the data on the token.
        /// </summary>
        public const UInt32 CKM_DSA = 0x00000011;
        public const UInt32 CKM_DSA_SHA1 = 0x00000012;
        /// <summary>
        /// Value 0x04 falls inside the RSA signature range 0x00 to 0x0E, between CKM_RSA_X_509
        /// (0x03) and CKM_MD5_RSA_PKCS (0x05); a heading above a constant does not change its
        /// value.
        /// </summary>
        public const UInt32 CKM_MD2_RSA_PKCS = 0x00000004;

        // signature; Diffie-Hellman
        public const UInt32 CKM_DH_PKCS_KEY_PAIR_GEN = 0x00000020;
        /// <summary>
        /// Derives a shared secret from the other party's public value; the result is a new key
        /// object on the token, not bytes returned to the caller.
        /// </summary>
        public const UInt32 CKM_DH_PKCS_DERIVE = 0x00000021;

        // signature; EC
        public const UInt32 CKM_ECDSA_KEY_PAIR_GEN = 0x00001040;
        /// <summary>
        /// Alias of CKM_ECDSA_KEY_PAIR_GEN with the same 0x1040, so both cannot be case labels in
        /// one switch (duplicate case value), and an equality test matches either name.
        /// </summary>
        public const UInt32 CKM_EC_KEY_PAIR_GEN = 0x00001040;
        /// <summary>
        /// CKM_ECDSA signs a digest supplied by the caller and returns r and s concatenated as
        /// fixed-length big-endian integers, not a DER sequence.
        /// </summary>
        public const UInt32 CKM_ECDSA = 0x00001041;
        public const UInt32 CKM_ECDSA_SHA1 = 0x00001042;

        // signature; EC Diffie-Hellman
        public const UInt32 CKM_ECDH1_DERIVE = 0x00001050;
        /// <summary>
        /// The ECDH derive mechanisms take a parameter structure carrying the peer's public point;
        /// the cofactor and MQV variants differ only in how the shared secret is computed.
        /// </summary>
        public const UInt32 CKM_ECDH1_COFACTOR_DERIVE = 0x00001051;
        public const UInt32 CKM_ECMQV_DERIVE = 0x00001052;

        // signature; X.9.42 Diffie-Hellman
        public const UInt32 CKM_X9_42_DH_KEY_PAIR_GEN = 0x00000030;
        /// <summary>
        /// X9.42 derive mechanisms follow the key pair generator at 0x30 in steps of one: 0x31
        /// plain, 0x32 hybrid, 0x33 MQV.
        /// </summary>
        public const UInt32 CKM_X9_42_DH_DERIVE = 0x00000031;
        public const UInt32 CKM_X9_42_DH_HYBRID_DERIVE = 0x00000032;
        public const UInt32 CKM_X9_42_MQV_DERIVE = 0x00000033;
        /// <summary>
        /// SHA-2 RSA signatures sit at 0x40 to 0x45: three PKCS #1 v1.5 values (SHA-256, 384, 512)
        /// followed by the same three hashes with PSS, so 0x40 + 3 = 0x43 is the SHA-256 PSS form.
        /// </summary>
        public const UInt32 CKM_SHA256_RSA_PKCS = 0x00000040;
        public const UInt32 CKM_SHA384_RSA_PKCS = 0x00000041;
        public const UInt32 CKM_SHA512_RSA_PKCS = 0x00000042;
        /// <summary>
        /// Like CKM_SHA1_RSA_PKCS_PSS, these need a PSS parameter structure whose hash matches the
        /// one in the mechanism name.
        /// </summary>
        public const UInt32 CKM_SHA256_RSA_PKCS_PSS = 0x00000043;
        public const UInt32 CKM_SHA384_RSA_PKCS_PSS = 0x00000044;
        public const UInt32 CKM_SHA512_RSA_PKCS_PSS = 0x00000045;

        // encryption; RC2
        public const UInt32 CKM_RC2_KEY_GEN = 0x00000100;
        /// <summary>
        /// Block cipher families use fixed offsets from a base: +0 key generation, +1 ECB, +2 CBC,
        /// +3 MAC, +4 MAC_GENERAL, +5 CBC_PAD. RC2 starts at 0x100, so 0x100 + 5 = 0x105 is
        /// CKM_RC2_CBC_PAD.
        /// </summary>
        public const UInt32 CKM_RC2_ECB = 0x00000101;
        public const UInt32 CKM_RC2_CBC = 0x00000102;
        public const UInt32 CKM_RC2_MAC = 0x00000103;
        public const UInt32 CKM_RC2_MAC_GENERAL = 0x00000104;
        /// <summary>
        /// The _PAD variants add PKCS padding, so input need not be a multiple of the block size;
        /// plain ECB and CBC reject input of any other length.
        /// </summary>
        public const UInt32 CKM_RC2_CBC_PAD = 0x00000105;

        // encryption; RC4
        public const UInt32 CKM_RC4_KEY_GEN = 0x00000110;
        /// <summary>
        /// RC4 is a stream cipher, so it has only a key generator and one cipher value, with no
        /// ECB/CBC/MAC offsets.
        /// </summary>
        public const UInt32 CKM_RC4 = 0x00000111;
        /// <summary>
        /// Although listed under the RC4 heading, the single-DES family starts at 0x120 and uses
        /// the same +0 to +5 offsets as RC2.
        /// </summary>
        public const UInt32 CKM_DES_KEY_GEN = 0x00000120;
        public const UInt32 CKM_DES_ECB = 0x00000121;
        public const UInt32 CKM_DES_CBC = 0x00000122;
        public const UInt32 CKM_DES_MAC = 0x00000123;
        public const UInt32 CKM_DES_MAC_GENERAL = 0x00000124;
        public const UInt32 CKM_DES_CBC_PAD = 0x00000125;
        /// <summary>
        /// Double-length DES key generation takes 0x130, which pushes the DES-3 family to start at
        /// 0x131; its offsets are therefore one higher than those of RC2 and DES.
        /// </summary>
        public const UInt32 CKM_DES2_KEY_GEN = 0x00000130;

        // encryption; DES-3
        public const UInt32 CKM_DES3_KEY_GEN = 0x00000131;
        public const UInt32 CKM_DES3_ECB = 0x00000132;
        public const UInt32 CKM_DES3_CBC = 0x00000133;
        public const UInt32 CKM_DES3_MAC = 0x00000134;
        public const UInt32 CKM_DES3_MAC_GENERAL = 0x00000135;
        public const UInt32 CKM_DES3_CBC_PAD = 0x00000136;
        /// <summary>
        /// CDMF follows the standard offsets again from 0x140, through CKM_CDMF_CBC_PAD at 0x145.
        /// </summary>
        public const UInt32 CKM_CDMF_KEY_GEN = 0x00000140;
        public const UInt32 CKM_CDMF_ECB = 0x00000141;
        public const UInt32 CKM_CDMF_CBC = 0x00000142;
        public const UInt32 CKM_CDMF_MAC = 0x00000143;
        public const UInt32 CKM_CDMF_MAC_GENERAL = 0x00000144;
        public const UInt32 CKM_CDMF_CBC_PAD = 0x00000145;

        // encryption; DES-2; DES-3
        public const UInt32 CKM_DES_OFB64 = 0x00000150;
        /// <summary>
        /// The trailing number is the feedback size in bits: OFB64 and CFB64 feed back a full
        /// 64-bit block, while OFB8 and CFB8 feed back one byte.
        /// </summary>
        public const UInt32 CKM_DES_OFB8 = 0x00000151;
        public const UInt32 CKM_DES_CFB64 = 0x00000152;
        public const UInt32 CKM_DES_CFB8 = 0x00000153;

        // message digesting; MD2
        public const UInt32 CKM_MD2 = 0x00000200;

        // message digesting; MD2 HMAC
        public const UInt32 CKM_MD2_HMAC = 0x00000201;
        /// <summary>
        /// Each digest family uses three consecutive values: base digest, +1 HMAC, +2 HMAC_GENERAL.
        /// HMAC_GENERAL takes an output-length parameter so the MAC can be truncated.
        /// </summary>
        public const UInt32 CKM_MD2_HMAC_GENERAL = 0x00000202;

        // message digesting; MD5
        public const UInt32 CKM_MD5 = 0x00000210;

        // message digesting; MD5 HMAC
        public const UInt32 CKM_MD5_HMAC = 0x00000211;
        /// <summary>
        /// MD5 repeats the digest pattern from 0x210: 0x210 digest, 0x211 HMAC, 0x212 general HMAC.
        /// </summary>
        public const UInt32 CKM_MD5_HMAC_GENERAL = 0x00000212;

        // message digesting; SHA-1
        public const UInt32 CKM_SHA_1 = 0x00000220;

        // message digesting; SHA-1 HMAC
        public const UInt32 CKM_SHA_1_HMAC = 0x00000221;
        /// <summary>
        /// SHA-1 repeats it from 0x220; the digest families step by 0x10 for each algorithm.
        /// </summary>
        public const UInt32 CKM_SHA_1_HMAC_GENERAL = 0x00000222;

        // message digesting; RIPE-MD 128
        public const UInt32 CKM_RIPEMD128 = 0x00000230;

        // message digesting; RIPE-MD 128 HMAC
        public const UInt32 CKM_RIPEMD128_HMAC = 0x00000231;
        public const UInt32 CKM_RIPEMD128_HMAC_GENERAL = 0x00000232;

        // message digesting; RIPE-MD 160
        public const UInt32 CKM_RIPEMD160 = 0x00000240;

        // message digesting; RIPE-MD 160 HMAC
        public const UInt32 CKM_RIPEMD160_HMAC = 0x00000241;
        /// <summary>
        /// RIPE-MD 160 follows at 0x240, the fourth family after MD2 at 0x200.
        /// </summary>
        public const UInt32 CKM_RIPEMD160_HMAC_GENERAL = 0x00000242;

        // message digesting; SHA-256
        public const UInt32 CKM_SHA256 = 0x00000250;

        // message digesting; SHA-256 HMAC
        public const UInt32 CKM_SHA256_HMAC = 0x00000251;
        /// <summary>
        /// SHA-256 at 0x250, 0x251, 0x252 follows the same base, +1, +2 layout as the other
        /// digests.
        /// </summary>
        public const UInt32 CKM_SHA256_HMAC_GENERAL = 0x00000252;

        // message digesting; SHA-384
        public const UInt32 CKM_SHA384 = 0x00000260;

        // message digesting; SHA-384 HMAC
        public const UInt32 CKM_SHA384_HMAC = 0x00000261;
        public const UInt32 CKM_SHA384_HMAC_GENERAL = 0x00000262;

        // message digesting; SHA-512
        public const UInt32 CKM_SHA512 = 0x00000270;

        // message digesting; SHA-512 HMAC
        public const UInt32 CKM_SHA512_HMAC = 0x00000271;
        /// <summary>
        /// SHA-512 ends the digest families at 0x270 to 0x272; the next range, 0x300, starts the
        /// CAST ciphers.
        /// </summary>
        public const UInt32 CKM_SHA512_HMAC_GENERAL = 0x00000272;

        // encryption; CAST
        public const UInt32 CKM_CAST_KEY_GEN = 0x00000300;
        /// <summary>
        /// CAST, CAST3 and CAST5 each use the standard block cipher offsets, starting at 0x300,
        /// 0x310 and 0x320.
        /// </summary>
        public const UInt32 CKM_CAST_ECB = 0x00000301;
        public const UInt32 CKM_CAST_CBC = 0x00000302;
        public const UInt32 CKM_CAST_MAC = 0x00000303;
        public const UInt32 CKM_CAST_MAC_GENERAL = 0x00000304;
        public const UInt32 CKM_CAST_CBC_PAD = 0x00000305;

        // encryption; CAST3
        public const UInt32 CKM_CAST3_KEY_GEN = 0x00000310;
        public const UInt32 CKM_CAST3_ECB = 0x00000311;
        public const UInt32 CKM_CAST3_CBC = 0x00000312;
        public const UInt32 CKM_CAST3_MAC = 0x00000313;
        public const UInt32 CKM_CAST3_MAC_GENERAL = 0x00000314;
        public const UInt32 CKM_CAST3_CBC_PAD = 0x00000315;

        // encryption; CAST5/CAST-128
        public const UInt32 CKM_CAST5_KEY_GEN = 0x00000320;
        /// <summary>
        /// CAST5 and CAST128 names are paired aliases with identical values throughout this group,
        /// so code may use either spelling and both compare equal.
        /// </summary>
        public const UInt32 CKM_CAST128_KEY_GEN = 0x00000320;
        public const UInt32 CKM_CAST5_ECB = 0x00000321;
        public const UInt32 CKM_CAST128_ECB = 0x00000321;
        public const UInt32 CKM_CAST5_CBC = 0x00000322;
        public const UInt32 CKM_CAST128_CBC = 0x00000322;
        public const UInt32 CKM_CAST5_MAC = 0x00000323;
        public const UInt32 CKM_CAST128_MAC = 0x00000323;
        public const UInt32 CKM_CAST5_MAC_GENERAL = 0x00000324;
        public const UInt32 CKM_CAST128_MAC_GENERAL = 0x00000324;
        public const UInt32 CKM_CAST5_CBC_PAD = 0x00000325;
        public const UInt32 CKM_CAST128_CBC_PAD = 0x00000325;

        // encryption; RC5
        public const UInt32 CKM_RC5_KEY_GEN = 0x00000330;
        /// <summary>
        /// RC5 uses the block cipher offsets from 0x330; its mechanisms take a parameter giving
        /// word size and round count.
        /// </summary>
        public const UInt32 CKM_RC5_ECB = 0x00000331;
        public const UInt32 CKM_RC5_CBC = 0x00000332;
        public const UInt32 CKM_RC5_MAC = 0x00000333;
        public const UInt32 CKM_RC5_MAC_GENERAL = 0x00000334;
        public const UInt32 CKM_RC5_CBC_PAD = 0x00000335;

        // encryption; IDEA
        public const UInt32 CKM_IDEA_KEY_GEN = 0x00000340;
        /// <summary>
        /// IDEA repeats the six offsets from 0x340, ending with CBC_PAD at 0x345.
        /// </summary>
        public const UInt32 CKM_IDEA_ECB = 0x00000341;
        public const UInt32 CKM_IDEA_CBC = 0x00000342;
        public const UInt32 CKM_IDEA_MAC = 0x00000343;
        public const UInt32 CKM_IDEA_MAC_GENERAL = 0x00000344;
        public const UInt32 CKM_IDEA_CBC_PAD = 0x00000345;
        /// <summary>
        /// Generates a secret key of no particular algorithm, so its length has to be given in the
        /// template through CKA_VALUE_LEN.
        /// </summary>
        public const UInt32 CKM_GENERIC_SECRET_KEY_GEN = 0x00000350;
        /// <summary>
        /// 0x360 to 0x365 derive a new key from a base key, by concatenation with another key or
        /// with data, by XOR with data, or by taking a bit range of the base key; the values skip
        /// 0x361.
        /// </summary>
        public const UInt32 CKM_CONCATENATE_BASE_AND_KEY = 0x00000360;
        public const UInt32 CKM_CONCATENATE_BASE_AND_DATA = 0x00000362;
        public const UInt32 CKM_CONCATENATE_DATA_AND_BASE = 0x00000363;
        public const UInt32 CKM_XOR_BASE_AND_DATA = 0x00000364;
        public const UInt32 CKM_EXTRACT_KEY_FROM_KEY = 0x00000365;
        /// <summary>
        /// SSL3 and TLS handshake derivations: pre-master generation, master key derivation, and
        /// splitting the master secret into cipher and MAC keys.
        /// </summary>
        public const UInt32 CKM_SSL3_PRE_MASTER_KEY_GEN = 0x00000370;
        public const UInt32 CKM_SSL3_MASTER_KEY_DERIVE = 0x00000371;
        public const UInt32 CKM_SSL3_KEY_AND_MAC_DERIVE = 0x00000372;
        public const UInt32 CKM_SSL3_MASTER_KEY_DERIVE_DH = 0x00000373;
        public const UInt32 CKM_TLS_PRE_MASTER_KEY_GEN = 0x00000374;
        public const UInt32 CKM_TLS_MASTER_KEY_DERIVE = 0x00000375;
        public const UInt32 CKM_TLS_KEY_AND_MAC_DERIVE = 0x00000376;
        public const UInt32 CKM_TLS_MASTER_KEY_DERIVE_DH = 0x00000377;
        /// <summary>
        /// The TLS pseudo-random function produces output bytes from a secret, label and seed given
        /// in its parameter structure.
        /// </summary>
        public const UInt32 CKM_TLS_PRF = 0x00000378;
        public const UInt32 CKM_SSL3_MD5_MAC = 0x00000380;
        public const UInt32 CKM_SSL3_SHA1_MAC = 0x00000381;
        /// <summary>
        /// These derive a key by hashing the base key with the named digest.
        /// </summary>
        public const UInt32 CKM_MD5_KEY_DERIVATION = 0x00000390;
        public const UInt32 CKM_MD2_KEY_DERIVATION = 0x00000391;
        public const UInt32 CKM_SHA1_KEY_DERIVATION = 0x00000392;

        // SHA-256 key derivation (for TLS PRF)
        public const UInt32 CKM_SHA256_KEY_DERIVATION = 0x00000393;
        /// <summary>
        /// The SHA-2 key derivation values continue the digest derivation run from 0x390 in steps
        /// of one.
        /// </summary>
        public const UInt32 CKM_SHA384_KEY_DERIVATION = 0x00000394;
        public const UInt32 CKM_SHA512_KEY_DERIVATION = 0x00000395;
        /// <summary>
        /// Password-based encryption spans 0x3a0 to 0x3ab, deriving a cipher key and IV from a
        /// password, salt and iteration count.
        /// </summary>
        public const UInt32 CKM_PBE_MD2_DES_CBC = 0x000003a0;

        // PKCS #5
        public const UInt32 CKM_PBE_MD5_DES_CBC = 0x000003a1;
        public const UInt32 CKM_PBE_MD5_CAST_CBC = 0x000003a2;
        public const UInt32 CKM_PBE_MD5_CAST3_CBC = 0x000003a3;
        public const UInt32 CKM_PBE_MD5_CAST5_CBC = 0x000003a4;
        /// <summary>
        /// Alias of CKM_PBE_MD5_CAST5_CBC at 0x3a4.
        /// </summary>
        public const UInt32 CKM_PBE_MD5_CAST128_CBC = 0x000003a4;
        public const UInt32 CKM_PBE_SHA1_CAST5_CBC = 0x000003a5;
        /// <summary>
        /// Alias of CKM_PBE_SHA1_CAST5_CBC at 0x3a5.
        /// </summary>
        public const UInt32 CKM_PBE_SHA1_CAST128_CBC = 0x000003a5;
        public const UInt32 CKM_PBE_SHA1_RC4_128 = 0x000003a6;
        public const UInt32 CKM_PBE_SHA1_RC4_40 = 0x000003a7;
        public const UInt32 CKM_PBE_SHA1_DES3_EDE_CBC = 0x000003a8;
        public const UInt32 CKM_PBE_SHA1_DES2_EDE_CBC = 0x000003a9;
        public const UInt32 CKM_PBE_SHA1_RC2_128_CBC = 0x000003aa;
        public const UInt32 CKM_PBE_SHA1_RC2_40_CBC = 0x000003ab;

        // PKCS #5 PBKDF2
        public const UInt32 CKM_PKCS5_PBKD2 = 0x000003b0;

        // PKCS-PBA
        public const UInt32 CKM_PBA_SHA1_WITH_SHA1_HMAC = 0x000003c0;
        /// <summary>
        /// WTLS mechanisms mirror the TLS ones at 0x3d0 to 0x3d5, with separate server and client
        /// key derivation.
        /// </summary>
        public const UInt32 CKM_WTLS_PRE_MASTER_KEY_GEN = 0x000003d0;
        public const UInt32 CKM_WTLS_MASTER_KEY_DERIVE = 0x000003d1;
        public const UInt32 CKM_WTLS_MASTER_KEY_DERVIE_DH_ECC = 0x000003d2;
        public const UInt32 CKM_WTLS_PRF = 0x000003d3;
        public const UInt32 CKM_WTLS_SERVER_KEY_AND_MAC_DERIVE = 0x000003d4;
        public const UInt32 CKM_WTLS_CLIENT_KEY_AND_MAC_DERIVE = 0x000003d5;

        // key wrapping
        public const UInt32 CKM_KEY_WRAP_LYNKS = 0x00000400;
        /// <summary>
        /// Key wrapping mechanisms encrypt one key with another so it can leave the token in
        /// protected form.
        /// </summary>
        public const UInt32 CKM_KEY_WRAP_SET_OAEP = 0x00000401;

        // CMS
        public const UInt32 CKM_CMS_SIG = 0x00000500;

        // Fortezza mechanisms
        public const UInt32 CKM_SKIPJACK_KEY_GEN = 0x00001000;
        /// <summary>
        /// Skipjack modes run from 0x1000 to 0x100a; the number after the mode name is the feedback
        /// or block size in bits.
        /// </summary>
        public const UInt32 CKM_SKIPJACK_ECB64 = 0x00001001;
        public const UInt32 CKM_SKIPJACK_CBC64 = 0x00001002;
        public const UInt32 CKM_SKIPJACK_OFB64 = 0x00001003;
        public const UInt32 CKM_SKIPJACK_CFB64 = 0x00001004;
        public const UInt32 CKM_SKIPJACK_CFB32 = 0x00001005;
        public const UInt32 CKM_SKIPJACK_CFB16 = 0x00001006;
        public const UInt32 CKM_SKIPJACK_CFB8 = 0x00001007;
        public const UInt32 CKM_SKIPJACK_WRAP = 0x00001008;
        public const UInt32 CKM_SKIPJACK_PRIVATE_WRAP = 0x00001009;
        public const UInt32 CKM_SKIPJACK_RELAYX = 0x0000100a;
        public const UInt32 CKM_KEA_KEY_PAIR_GEN = 0x00001010;
        public const UInt32 CKM_KEA_KEY_DERIVE = 0x00001011;
        public const UInt32 CKM_FORTEZZA_TIMESTAMP = 0x00001020;
        public const UInt32 CKM_BATON_KEY_GEN = 0x00001030;
        public const UInt32 CKM_BATON_ECB128 = 0x00001031;
        public const UInt32 CKM_BATON_ECB96 = 0x00001032;
        public const UInt32 CKM_BATON_CBC128 = 0x00001033;
        public const UInt32 CKM_BATON_COUNTER = 0x00001034;
        public const UInt32 CKM_BATON_SHUFFLE = 0x00001035;
        public const UInt32 CKM_BATON_WRAP = 0x00001036;
        public const UInt32 CKM_JUNIPER_KEY_GEN = 0x00001060;
        public const UInt32 CKM_JUNIPER_ECB128 = 0x00001061;
        public const UInt32 CKM_JUNIPER_CBC128 = 0x00001062;
        public const UInt32 CKM_JUNIPER_COUNTER = 0x00001063;
        public const UInt32 CKM_JUNIPER_SHUFFLE = 0x00001064;
        public const UInt32 CKM_JUNIPER_WRAP = 0x00001065;
        public const UInt32 CKM_FASTHASH = 0x00001070;
        /// <summary>
        /// AES uses the standard block cipher offsets from 0x1080, so 0x1080 + 2 = 0x1082 is
        /// CKM_AES_CBC.
        /// </summary>
        public const UInt32 CKM_AES_KEY_GEN = 0x00001080;
        public const UInt32 CKM_AES_ECB = 0x00001081;
        public const UInt32 CKM_AES_CBC = 0x00001082;
        public const UInt32 CKM_AES_MAC = 0x00001083;
        public const UInt32 CKM_AES_MAC_GENERAL = 0x00001084;
        public const UInt32 CKM_AES_CBC_PAD = 0x00001085;
        public const UInt32 CKM_BLOWFISH_KEY_GEN = 0x00001090;
        public const UInt32 CKM_BLOWFISH_CBC = 0x00001091;
        public const UInt32 CKM_TWOFISH_KEY_GEN = 0x00001092;
        public const UInt32 CKM_TWOFISH_CBC = 0x00001093;
        /// <summary>
        /// The _ENCRYPT_DATA mechanisms derive a new key by encrypting supplied data with the base
        /// key; DES, DES-3 and AES each have ECB and CBC forms at 0x1100 to 0x1105.
        /// </summary>
        public const UInt32 CKM_DES_ECB_ENCRYPT_DATA = 0x00001100;
        public const UInt32 CKM_DES_CBC_ENCRYPT_DATA = 0x00001101;
        public const UInt32 CKM_DES3_ECB_ENCRYPT_DATA = 0x00001102;
        public const UInt32 CKM_DES3_CBC_ENCRYPT_DATA = 0x00001103;
        public const UInt32 CKM_AES_ECB_ENCRYPT_DATA = 0x00001104;
        public const UInt32 CKM_AES_CBC_ENCRYPT_DATA = 0x00001105;

        // parameter generation; DSA
        public const UInt32 CKM_DSA_PARAMETER_GEN = 0x00002000;

        // parameter generation; Diffie-Hellman
        public const UInt32 CKM_DH_PKCS_PARAMETER_GEN = 0x00002001;
        /// <summary>
        /// Parameter generation mechanisms create domain parameter objects, not key pairs.
        /// </summary>
        public const UInt32 CKM_X9_42_DH_PARAMETER_GEN = 0x00002002;
        /// <summary>
        /// Only the top bit is set: vendor-specific mechanisms are numbered from this value upward,
        /// so a value at or above 0x80000000 is not a standard mechanism.
        /// </summary>
        public const UInt32 CKM_VENDOR_DEFINED = 0x80000000;

        // CK_ATTRIBUTE_TYPE
        public const UInt32 CKA_CLASS = 0x00000000;
        /// <summary>
        /// CKA_TOKEN and CKA_PRIVATE are boolean attributes, so their values are the one-byte
        /// CK_TRUE or CK_FALSE defined below, not UInt32.
        /// </summary>
        public const UInt32 CKA_TOKEN = 0x00000001;
        public const UInt32 CKA_PRIVATE = 0x00000002;
        public const UInt32 CKA_LABEL = 0x00000003;
        public const UInt32 CKA_APPLICATION = 0x00000010;
        /// <summary>
        /// For a certificate object this holds the DER-encoded certificate bytes.
        /// </summary>
        public const UInt32 CKA_VALUE = 0x00000011;
        public const UInt32 CKA_OBJECT_ID = 0x00000012;
        /// <summary>
        /// Search templates usually pair CKA_CLASS = CKO_CERTIFICATE (1) with CKA_CERTIFICATE_TYPE
        /// = CKC_X_509 (0) to find X.509 certificates on the token.
        /// </summary>
        public const UInt32 CKA_CERTIFICATE_TYPE = 0x00000080;
        /// <summary>
        /// Issuer and serial number are stored DER-encoded, so they are compared byte by byte, not
        /// as display strings.
        /// </summary>
        public const UInt32 CKA_ISSUER = 0x00000081;
        public const UInt32 CKA_SERIAL_NUMBER = 0x00000082;
        public const UInt32 CKA_AC_ISSUER = 0x00000083;
        public const UInt32 CKA_OWNER = 0x00000084;
        public const UInt32 CKA_ATTR_TYPES = 0x00000085;
        public const UInt32 CKA_TRUSTED = 0x00000086;
        public const UInt32 CKA_CERTIFICATE_CATEGORY = 0x00000087;
        public const UInt32 CKA_JAVA_MIDP_SECURITY_DOMAIN = 0x00000088;
        public const UInt32 CKA_URL = 0x00000089;
        public const UInt32 CKA_HASH_OF_SUBJECT_PUBLIC_KEY = 0x0000008A;
        public const UInt32 CKA_HASH_OF_ISSUER_PUBLIC_KEY = 0x0000008B;
        public const UInt32 CKA_CHECK_VALUE = 0x00000090;
        /// <summary>
        /// Identifies the key algorithm; its values form another numbering space that starts at 0.
        /// </summary>
        public const UInt32 CKA_KEY_TYPE = 0x00000100;
        public const UInt32 CKA_SUBJECT = 0x00000101;
        public const UInt32 CKA_ID = 0x00000102;
        /// <summary>
        /// A key whose CKA_SENSITIVE is true will not reveal its secret attributes through
        /// attribute reads.
        /// </summary>
        public const UInt32 CKA_SENSITIVE = 0x00000103;
        public const UInt32 CKA_ENCRYPT = 0x00000104;
        public const UInt32 CKA_DECRYPT = 0x00000105;
        public const UInt32 CKA_WRAP = 0x00000106;
        public const UInt32 CKA_UNWRAP = 0x00000107;
        /// <summary>
        /// CKA_SIGN states whether the key may be used for signing; a signing call with a key where
        /// it is false fails.
        /// </summary>
        public const UInt32 CKA_SIGN = 0x00000108;
        public const UInt32 CKA_SIGN_RECOVER = 0x00000109;
        public const UInt32 CKA_VERIFY = 0x0000010A;
        public const UInt32 CKA_VERIFY_RECOVER = 0x0000010B;
        public const UInt32 CKA_DERIVE = 0x0000010C;
        public const UInt32 CKA_START_DATE = 0x00000110;
        public const UInt32 CKA_END_DATE = 0x00000111;
        /// <summary>
        /// The RSA components occupy 0x120 to 0x128: the modulus and public exponent are public,
        /// and 0x123 to 0x128 are the private parts, which sensitive keys do not reveal.
        /// </summary>
        public const UInt32 CKA_MODULUS = 0x00000120;
        public const UInt32 CKA_MODULUS_BITS = 0x00000121;
        public const UInt32 CKA_PUBLIC_EXPONENT = 0x00000122;
        public const UInt32 CKA_PRIVATE_EXPONENT = 0x00000123;
        public const UInt32 CKA_PRIME_1 = 0x00000124;
        public const UInt32 CKA_PRIME_2 = 0x00000125;
        public const UInt32 CKA_EXPONENT_1 = 0x00000126;
        public const UInt32 CKA_EXPONENT_2 = 0x00000127;
        public const UInt32 CKA_COEFFICIENT = 0x00000128;
        /// <summary>
        /// DSA and Diffie-Hellman domain parameters (prime, subprime, base) and their bit lengths
        /// run from 0x130 to 0x134.
        /// </summary>
        public const UInt32 CKA_PRIME = 0x00000130;
        public const UInt32 CKA_SUBPRIME = 0x00000131;
        public const UInt32 CKA_BASE = 0x00000132;
        public const UInt32 CKA_PRIME_BITS = 0x00000133;
        public const UInt32 CKA_SUBPRIME_BITS = 0x00000134;
        public const UInt32 CKA_VALUE_BITS = 0x00000160;
        public const UInt32 CKA_VALUE_LEN = 0x00000161;
        public const UInt32 CKA_EXTRACTABLE = 0x00000162;
        public const UInt32 CKA_LOCAL = 0x00000163;
        public const UInt32 CKA_NEVER_EXTRACTABLE = 0x00000164;
        public const UInt32 CKA_ALWAYS_SENSITIVE = 0x00000165;
        public const UInt32 CKA_KEY_GEN_MECHANISM = 0x00000166;
        public const UInt32 CKA_MODIFIABLE = 0x00000170;
        /// <summary>
        /// CKA_ECDSA_PARAMS and CKA_EC_PARAMS are the same attribute under two names, both 0x180.
        /// </summary>
        public const UInt32 CKA_ECDSA_PARAMS = 0x00000180;
        public const UInt32 CKA_EC_PARAMS = 0x00000180;
        public const UInt32 CKA_EC_POINT = 0x00000181;
        public const UInt32 CKA_SECONDARY_AUTH = 0x00000200;
        public const UInt32 CKA_AUTH_PIN_FLAGS = 0x00000201;
        /// <summary>
        /// When true, the user must log in again right before each operation with the key, not only
        /// once per session.
        /// </summary>
        public const UInt32 CKA_ALWAYS_AUTHENTICATE = 0x00000202;
        public const UInt32 CKA_WRAP_WITH_TRUSTED = 0x00000210;
        public const UInt32 CKA_HW_FEATURE_TYPE = 0x00000300;
        public const UInt32 CKA_RESET_ON_INIT = 0x00000301;
        public const UInt32 CKA_HAS_RESET = 0x00000302;
        public const UInt32 CKA_PIXEL_X = 0x00000400;
        public const UInt32 CKA_PIXEL_Y = 0x00000401;
        public const UInt32 CKA_RESOLUTION = 0x00000402;
        public const UInt32 CKA_CHAR_ROWS = 0x00000403;
        public const UInt32 CKA_CHAR_COLUMNS = 0x00000404;
        public const UInt32 CKA_COLOR = 0x00000405;
        public const UInt32 CKA_BITS_PER_PIXEL = 0x00000406;
        public const UInt32 CKA_CHAR_SETS = 0x00000480;
        public const UInt32 CKA_ENCODING_METHODS = 0x00000481;
        public const UInt32 CKA_MIME_TYPES = 0x00000482;
        public const UInt32 CKA_MECHANISM_TYPE = 0x00000500;
        public const UInt32 CKA_REQUIRED_CMS_ATTRIBUTES = 0x00000501;
        public const UInt32 CKA_DEFAULT_CMS_ATTRIBUTES = 0x00000502;
        public const UInt32 CKA_SUPPORTED_CMS_ATTRIBUTES = 0x00000503;
        /// <summary>
        /// The same top-bit value as CKM_VENDOR_DEFINED, here marking the start of vendor-specific
        /// attribute types.
        /// </summary>
        public const UInt32 CKA_VENDOR_DEFINED = 0x80000000;

        // CK_INVALID_HANDLE
        public const UInt32 CK_INVALID_HANDLE = 0;

        // CK_FLAGS
        public const UInt32 CKF_RW_SESSION = 0x00000002;
        /// <summary>
        /// Session flags are bits combined with OR; a read-write session uses CKF_RW_SESSION |
        /// CKF_SERIAL_SESSION = 0x02 | 0x04 = 0x06.
        /// </summary>
        public const UInt32 CKF_SERIAL_SESSION = 0x00000004;

        // CK_SLOT_INFO
        public const UInt32 CKF_TOKEN_PRESENT = 0x00000001;
        /// <summary>
        /// Slot flags are bits in the slot info structure; 0x02 equals CKF_RW_SESSION numerically,
        /// so a flag value only means something within its own field.
        /// </summary>
        public const UInt32 CKF_REMOVABLE_DEVICE = 0x00000002;
        public const UInt32 CKF_HW_SLOT = 0x00000004;

        // CK_TOKEN_INFO
        public const UInt32 CKF_USER_PIN_COUNT_LOW = 0x00010000;
        /// <summary>
        /// The PIN status flags are single bits in the token info flags, e.g. flags &amp;
        /// CKF_USER_PIN_LOCKED is non-zero when the user PIN is locked.
        /// </summary>
        public const UInt32 CKF_USER_PIN_FINAL_TRY = 0x00020000;
        public const UInt32 CKF_USER_PIN_LOCKED = 0x00040000;
        public const UInt32 CKF_USER_PIN_TO_BE_CHANGED = 0x00080000;
        public const UInt32 CKF_SO_PIN_COUNT_LOW = 0x00100000;
        public const UInt32 CKF_SO_PIN_FINAL_TRY = 0x00200000;
        public const UInt32 CKF_SO_PIN_LOCKED = 0x00400000;
        public const UInt32 CKF_SO_PIN_TO_BE_CHANGED = 0x00800000;

        // CKO_DATA
        public const UInt32 CKO_DATA = 0;
        /// <summary>
        /// Object class values for CKA_CLASS; 0 is also CKR_OK, CKU_SO, CKC_X_509 and
        /// CK_INVALID_HANDLE, so context decides which one is meant.
        /// </summary>
        public const UInt32 CKO_CERTIFICATE = 1;
        public const UInt32 CKR_OK = 0;
        /// <summary>
        /// The PIN return codes run 0xA0 to 0xA4; an incorrect PIN and a locked PIN are separate
        /// results from login, so a caller can tell a retry from a lockout.
        /// </summary>
        public const UInt32 CKR_PIN_INCORRECT = 0x000000A0;
        public const UInt32 CKR_PIN_INVALID = 0x000000A1;
        public const UInt32 CKR_PIN_LEN_RANGE = 0x000000A2;
        public const UInt32 CKR_PIN_EXPIRED = 0x000000A3;
        public const UInt32 CKR_PIN_LOCKED = 0x000000A4;
        /// <summary>
        /// User types for login: 0 is the security officer and 1 the normal user who signs with the
        /// token's keys.
        /// </summary>
        public const UInt32 CKU_SO = 0;
        public const UInt32 CKU_USER = 1;

        /// <summary>
        /// CK_TRUE and CK_FALSE are bytes because the PKCS#11 boolean type is one byte, so a
        /// boolean attribute value has length 1.
        /// </summary>
        public const byte CK_TRUE = 1;
        public const byte CK_FALSE = 0;

        // CK_CERTIFICATE_TYPE
        public const UInt32 CKC_X_509 = 0;
        /// <summary>
        /// Attribute certificate type; 0x80000000 again opens the vendor range for certificate
        /// types.
        /// </summary>
        public const UInt32 CKC_X_509_ATTR_CERT = 1;
        public const UInt32 CKC_VENDOR_DEFINED = 0x80000000;
    }
}
