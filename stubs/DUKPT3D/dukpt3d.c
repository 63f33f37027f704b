/*
 * Stand-in for the maker's native crypto library DUKPT3D.DLL / DUKPT3Dx64.DLL, which is not
 * available here. It exports the functions that JalleTro.ZaldaFen's public methods reach through
 * JalleTro.DUKPT3D, with the argument layout of DUKPT3D.Native. TDES DUKPT key derivation
 * (ANSI X9.24-1) is done here; DES, TDES and CMAC are handed to OpenSSL's libcrypto.
 * Built by the README's commands as libDUKPT3Dx64.DLL.so.
 */
#define OPENSSL_SUPPRESS_DEPRECATED
#include <stdint.h>
#include <string.h>
#include <openssl/des.h>
#include <openssl/evp.h>
#include <openssl/params.h>

enum { RET_OK = 0, ERR_UNSUPPORT_DES_OP = 1, ERR_INVALID_LEN = 2, ERR_INVALID_KEY_LEN = 3,
       ERR_UNSUPPORT_DES_TYPE = 5, ERR_UNSUPPORT_DUKPT_VARIANT_TYPE = 6, ERR_EXCEPTION = -1 };

/* DUKPT_KeyVariantType order: PIN, MAC request, MAC response, data request, data response */
static const uint8_t VARIANTS[5][8] = {
    {0, 0, 0, 0, 0, 0, 0, 0xFF}, {0, 0, 0, 0, 0, 0, 0xFF, 0}, {0, 0, 0, 0, 0xFF, 0, 0, 0},
    {0, 0, 0, 0, 0, 0xFF, 0, 0}, {0, 0, 0, 0xFF, 0, 0, 0, 0}};
static const uint8_t KEY_MASK[8] = {0xC0, 0xC0, 0xC0, 0xC0, 0, 0, 0, 0};

static void des_block(const uint8_t *key, const uint8_t *in, uint8_t *out, int enc)
{
    DES_key_schedule ks;
    DES_set_key_unchecked((const_DES_cblock *)key, &ks);
    DES_ecb_encrypt((const_DES_cblock *)in, (DES_cblock *)out, &ks, enc ? DES_ENCRYPT : DES_DECRYPT);
}

/* des: 1 or 3 (key of 8, or 16/24 bytes); mode 0 ECB, 1 CBC; enc 1 encrypt, 0 decrypt. */
static int des_run(int des, const uint8_t *key, int keyLen, const uint8_t *iv, const uint8_t *in, int len,
                   uint8_t *out, int *outLen, int enc, int mode)
{
    DES_key_schedule k1, k2, k3;
    DES_cblock ivec;
    uint8_t tmp[len > 0 ? len : 1];
    if (!key || !in || !out || len <= 0 || len % 8 != 0) return ERR_INVALID_LEN;
    if (outLen && *outLen < len) return ERR_INVALID_LEN;
    if (des == 1 ? keyLen != 8 : (keyLen != 16 && keyLen != 24)) return ERR_INVALID_KEY_LEN;
    if (mode != 0 && mode != 1) return ERR_UNSUPPORT_DES_TYPE;
    memcpy(tmp, in, len);
    DES_set_key_unchecked((const_DES_cblock *)key, &k1);
    if (des == 3) {
        DES_set_key_unchecked((const_DES_cblock *)(key + 8), &k2);
        DES_set_key_unchecked((const_DES_cblock *)(key + (keyLen == 24 ? 16 : 0)), &k3);
    }
    memset(ivec, 0, 8);
    if (iv) memcpy(ivec, iv, 8);
    if (mode == 1) {
        if (des == 1) DES_ncbc_encrypt(tmp, out, len, &k1, &ivec, enc);
        else DES_ede3_cbc_encrypt(tmp, out, len, &k1, &k2, &k3, &ivec, enc);
    } else {
        for (int i = 0; i < len; i += 8) {
            if (des == 1) DES_ecb_encrypt((const_DES_cblock *)(tmp + i), (DES_cblock *)(out + i), &k1, enc);
            else DES_ecb3_encrypt((const_DES_cblock *)(tmp + i), (DES_cblock *)(out + i), &k1, &k2, &k3, enc);
        }
    }
    if (outLen) *outLen = len;
    return RET_OK;
}

static int des_op(int des, const uint8_t *key, int keyLen, const uint8_t *iv, const uint8_t *in, int len,
                  uint8_t *out, int *outLen, int desOp, int desMode)
{
    if (desOp != 0 && desOp != 1) return ERR_UNSUPPORT_DES_OP;
    return des_run(des, key, keyLen, iv, in, len, out, outLen, desOp == 0, desMode);
}

int DUKPT3D_DecipherData(const uint8_t *key, int keyLen, const uint8_t *iv, int ivLen, const uint8_t *in,
                         int inLen, uint8_t *out, int *outLen, int desOp, int desMode)
{
    return des_op(3, key, keyLen, ivLen >= 8 ? iv : NULL, in, inLen, out, outLen, desOp, desMode);
}

int DUKPT3D_Decipher1Data(const uint8_t *key, int keyLen, const uint8_t *iv, int ivLen, const uint8_t *in,
                          int inLen, uint8_t *out, int *outLen, int desOp, int desMode)
{
    return des_op(1, key, keyLen, ivLen >= 8 ? iv : NULL, in, inLen, out, outLen, desOp, desMode);
}

int DUKPT3D_SEncryptDataCBC(const uint8_t *key, const uint8_t *iv, const uint8_t *in, int inLen, uint8_t *out, int *outLen)
{
    return des_run(1, key, 8, iv, in, inLen, out, outLen, 1, 1);
}

int DUKPT3D_SDecryptDataCBC(const uint8_t *key, const uint8_t *iv, const uint8_t *in, int inLen, uint8_t *out, int *outLen)
{
    return des_run(1, key, 8, iv, in, inLen, out, outLen, 0, 1);
}

int DUKPT3D_SEncryptDataECB(const uint8_t *key, const uint8_t *in, int inLen, uint8_t *out, int *outLen)
{
    return des_run(1, key, 8, NULL, in, inLen, out, outLen, 1, 0);
}

int DUKPT3D_SDecryptDataECB(const uint8_t *key, const uint8_t *in, int inLen, uint8_t *out, int *outLen)
{
    return des_run(1, key, 8, NULL, in, inLen, out, outLen, 0, 0);
}

uint64_t ntohll(uint64_t n)
{
    uint8_t b[8];
    memcpy(b, &n, 8);
    uint64_t r = 0;
    for (int i = 0; i < 8; i++) r = (r << 8) | b[i];
    return r;
}

/* The 64-bit values hold the DES block most significant byte first. desMode 0 encrypts. */
int DUKPT3D_DoDes2(uint64_t key, uint64_t in, uint64_t *out, int desMode)
{
    uint8_t k[8], d[8], o[8];
    if (!out) return ERR_INVALID_LEN;
    for (int i = 0; i < 8; i++) {
        k[i] = (uint8_t)(key >> (56 - 8 * i));
        d[i] = (uint8_t)(in >> (56 - 8 * i));
    }
    des_block(k, d, o, desMode == 0);
    *out = 0;
    for (int i = 0; i < 8; i++) *out = (*out << 8) | o[i];
    return RET_OK;
}

/* ---- DUKPT (ANSI X9.24-1, TDES) ---- */

static void tdes_block(const uint8_t *key16, const uint8_t *in, uint8_t *out)
{
    int len = 8;
    des_run(3, key16, 16, NULL, in, 8, out, &len, 1, 0);
}

/* Non-reversible key generation process: key (16 bytes) is replaced by the next key for reg. */
static void nrkgp(uint8_t *key, const uint8_t *reg)
{
    uint8_t r1[8], r2[8], k[16];
    for (int i = 0; i < 8; i++) r2[i] = reg[i] ^ key[8 + i];
    des_block(key, r2, r2, 1);
    for (int i = 0; i < 8; i++) r2[i] ^= key[8 + i];
    for (int i = 0; i < 16; i++) k[i] = key[i] ^ KEY_MASK[i % 8];
    for (int i = 0; i < 8; i++) r1[i] = reg[i] ^ k[8 + i];
    des_block(k, r1, r1, 1);
    for (int i = 0; i < 8; i++) r1[i] ^= k[8 + i];
    memcpy(key, r1, 8);
    memcpy(key + 8, r2, 8);
}

static void initial_key(const uint8_t *bdk, const uint8_t *ksn, uint8_t *ik)
{
    uint8_t reg[8], k[16];
    memcpy(reg, ksn, 8);
    reg[7] &= 0xE0;
    tdes_block(bdk, reg, ik);
    for (int i = 0; i < 16; i++) k[i] = bdk[i] ^ KEY_MASK[i % 8];
    tdes_block(k, reg, ik + 8);
}

static int current_key(int type, const uint8_t *ik, const uint8_t *ksn, uint8_t *left, uint8_t *right, char *err)
{
    uint8_t key[16], reg[8], out[16];
    uint32_t counter;
    if (!ik || !ksn || !left || !right) return ERR_INVALID_LEN;
    counter = ((uint32_t)(ksn[7] & 0x1F) << 16) | ((uint32_t)ksn[8] << 8) | ksn[9];
    if (type < 0 || type > 4) {
        if (err) strcpy(err, "bad key type");
        return ERR_UNSUPPORT_DUKPT_VARIANT_TYPE;
    }
    memcpy(key, ik, 16);
    memcpy(reg, ksn + 2, 8);
    reg[5] &= 0xE0;
    reg[6] = reg[7] = 0;
    for (uint32_t bit = 1u << 20; bit; bit >>= 1) {
        if (counter & bit) {
            reg[5] |= (uint8_t)(bit >> 16);
            reg[6] |= (uint8_t)(bit >> 8);
            reg[7] |= (uint8_t)bit;
            nrkgp(key, reg);
        }
    }
    for (int i = 0; i < 16; i++) key[i] ^= VARIANTS[type][i % 8];
    if (type >= 3) {
        /* data keys: each half of the variant key is encrypted under the variant key */
        tdes_block(key, key, out);
        tdes_block(key, key + 8, out + 8);
        memcpy(key, out, 16);
    }
    memcpy(left, key, 8);
    memcpy(right, key + 8, 8);
    if (err) err[0] = 0;
    return RET_OK;
}

int DUKPT3D_DeriveIK2(const uint8_t *bdkLeft, const uint8_t *bdkRight, const uint8_t *ksn, uint8_t *ikLeft, uint8_t *ikRight)
{
    uint8_t bdk[16], ik[16];
    if (!bdkLeft || !bdkRight || !ksn || !ikLeft || !ikRight) return ERR_INVALID_LEN;
    memcpy(bdk, bdkLeft, 8);
    memcpy(bdk + 8, bdkRight, 8);
    initial_key(bdk, ksn, ik);
    memcpy(ikLeft, ik, 8);
    memcpy(ikRight, ik + 8, 8);
    return RET_OK;
}

int DUKPT3D_DeriveCurrentKey(int type, const uint8_t *ksn, const uint8_t *ikLeft, const uint8_t *ikRight,
                             uint8_t *left, uint8_t *right, char *err)
{
    uint8_t ik[16];
    if (!ikLeft || !ikRight) return ERR_INVALID_LEN;
    memcpy(ik, ikLeft, 8);
    memcpy(ik + 8, ikRight, 8);
    return current_key(type, ik, ksn, left, right, err);
}

int DUKPT3D_DeriveCurrentKeyFromBDK(int type, const uint8_t *bdk, const uint8_t *ksn, uint8_t *left, uint8_t *right, char *err)
{
    uint8_t ik[16];
    if (!bdk || !ksn) return ERR_INVALID_LEN;
    initial_key(bdk, ksn, ik);
    return current_key(type, ik, ksn, left, right, err);
}

/* ---- CMAC (NIST SP 800-38B) over TDES, and the session pair built on it ---- */

static int cmac(const uint8_t *key, int keyLen, const uint8_t *in, int inLen, uint8_t *mac)
{
    uint8_t k[24];
    size_t len = 0;
    int ok = 0;
    if (!key || (keyLen != 16 && keyLen != 24)) return ERR_INVALID_KEY_LEN;
    if (!mac || (!in && inLen) || inLen < 0) return ERR_INVALID_LEN;
    memcpy(k, key, 16);
    memcpy(k + 16, key + (keyLen == 24 ? 16 : 0), 8);
    EVP_MAC *m = EVP_MAC_fetch(NULL, "CMAC", NULL);
    EVP_MAC_CTX *ctx = m ? EVP_MAC_CTX_new(m) : NULL;
    OSSL_PARAM params[] = {OSSL_PARAM_construct_utf8_string("cipher", "DES-EDE3-CBC", 0), OSSL_PARAM_construct_end()};
    if (ctx && EVP_MAC_init(ctx, k, 24, params) && EVP_MAC_update(ctx, in, (size_t)inLen) &&
        EVP_MAC_final(ctx, mac, &len, 8))
        ok = len == 8;
    EVP_MAC_CTX_free(ctx);
    EVP_MAC_free(m);
    return ok ? RET_OK : ERR_EXCEPTION;
}

int DUKPT3D_CMAC_Generate(const uint8_t *key, int keyLen, const uint8_t *in, int inLen, uint8_t *mac)
{
    return cmac(key, keyLen, in, inLen, mac);
}

int DUKPT3D_CMAC_Verify(const uint8_t *key, int keyLen, const uint8_t *in, int inLen, const uint8_t *received)
{
    uint8_t mac[8];
    int ret = received ? cmac(key, keyLen, in, inLen, mac) : ERR_INVALID_LEN;
    if (ret != RET_OK) return ret;
    return memcmp(mac, received, 4) == 0 ? RET_OK : ERR_EXCEPTION;
}

/* Pads with 0x80 then zeros (ISO/IEC 9797-1 method 2), encrypts TDES-CBC under the session key
   with a zero IV and appends the 8-byte CMAC of the cipher text under the CMAC key. */
int EncryptandCalMAC(const uint8_t *sessionKey, int sessionKeyLen, const uint8_t *cmacKey, int cmacKeyLen,
                     const uint8_t *in, int inLen, uint8_t *out, int *outLen)
{
    if (!out || !outLen || (!in && inLen) || inLen < 0) return ERR_INVALID_LEN;
    int padded = (inLen / 8 + 1) * 8, len = padded, ret;
    uint8_t buf[padded];
    if (*outLen < padded + 8) return ERR_INVALID_LEN;
    memset(buf, 0, padded);
    memcpy(buf, in, inLen);
    buf[inLen] = 0x80;
    ret = des_run(3, sessionKey, sessionKeyLen, NULL, buf, padded, out, &len, 1, 1);
    if (ret == RET_OK) ret = cmac(cmacKey, cmacKeyLen, out, padded, out + padded);
    *outLen = ret == RET_OK ? padded + 8 : 0;
    return ret;
}

/* Checks the trailing CMAC, decrypts and removes the padding that EncryptandCalMAC added. */
int DecryptData(const uint8_t *sessionKey, int sessionKeyLen, const uint8_t *cmacKey, int cmacKeyLen,
                const uint8_t *in, int inLen, uint8_t *out, int *outLen)
{
    uint8_t mac[8];
    int len = inLen - 8, ret;
    if (!outLen) return ERR_INVALID_LEN;
    if (!in || !out || len <= 0 || len % 8 != 0 || *outLen < len) { *outLen = 0; return ERR_INVALID_LEN; }
    ret = cmac(cmacKey, cmacKeyLen, in, len, mac);
    if (ret == RET_OK && memcmp(mac, in + len, 8) != 0) ret = ERR_EXCEPTION;
    if (ret == RET_OK) ret = des_run(3, sessionKey, sessionKeyLen, NULL, in, len, out, &len, 0, 1);
    if (ret == RET_OK) {
        while (len > 0 && out[len - 1] == 0) len--;
        if (len > 0 && out[len - 1] == 0x80) len--;
        else ret = ERR_INVALID_LEN;
    }
    *outLen = ret == RET_OK ? len : 0;
    return ret;
}
