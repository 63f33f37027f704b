/*
 * Names key derivation schemes, with IKS sharing Fixed's value, and PIN or data key variants.
 */
namespace DecryptService
{
    public enum KeyDerivationEnum
    {
        Fixed,
        IKS = Fixed,
        DUKPT,
    }

    public enum KeyVariantEnum
    {
        Pin,
        Data,
    }
}
