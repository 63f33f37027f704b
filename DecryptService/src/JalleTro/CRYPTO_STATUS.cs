/*
 * Integer status codes for cryptographic operations: zero signals success, minus one an exception,
 * and each positive value names a distinct kind of failure.
 */
namespace JalleTro {
    public class CRYPTO_STATUS {
        public const int ERR_EXCEPTION = -1;
        public const int RET_OK = 0;
        public const int ERR_UNSUPPORT_DES_OP = 1;
        public const int ERR_INVALID_LEN = 2;
        public const int ERR_INVALID_KEY_LEN = 3;
        public const int ERR_INVALID_KEY_REFERENCE = 4;
        public const int ERR_UNSUPPORT_DES_TYPE = 5;
        public const int ERR_UNSUPPORT_DUKPT_VARIANT_TYPE = 6;
        public const int ERR_UNSUPPORT_KEY_VALUE = 7;
    }
} 
