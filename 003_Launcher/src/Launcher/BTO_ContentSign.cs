using System;
using System.Security.Cryptography;

/// Signature check of the revision pointer (latest.json). The hub signs the exact
/// bytes of latest.json with its ECDSA P-256 key (SHA-256, DER signature in
/// latest.json.sig); the launcher ships the public half below.
internal static class BTO_ContentSign
{
    // Public key of the hub's pointer signing key (SubjectPublicKeyInfo, PEM).
    private const string HubPublicKey =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiytbwQn7p46cANTOrxnVr7YAO7y8\n" +
        "c4vbBqabWN/NcICHICeGqUDHzPHJNTYjzH/0VlmTdTMhj1x9qTHxzkLpOg==\n" +
        "-----END PUBLIC KEY-----";

    public static bool VerifyLatest(byte[] data, byte[] sig)
    {
        if (data == null || sig == null || sig.Length == 0) return false;
        try
        {
            using (ECDsa key = ECDsa.Create())
            {
                key.ImportFromPem(HubPublicKey);
                return key.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
        }
        catch (CryptographicException) { return false; }
    }
}
