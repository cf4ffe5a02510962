/*
 * Names of symmetric, asymmetric and hash algorithm families, one value per algorithm.
 */
namespace PelriVik.Utilities
{
    public enum SymetricalCryptographyTypes
    {
        DES,
        RC2,
        Rijndael,
        TripleDES,
        Aes
    }

    public enum AsymetricalCryptographyTypes
    {
        RSA
    }

    public enum HashCryptographyTypes
    {
        MD5,
        SHA1,
        SHA256,
        SHA384,
        SHA512
    }
}
