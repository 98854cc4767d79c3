using System.Runtime.CompilerServices;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography;

/// <summary>The two encodings of an ECDSA signature, as .NET 5 has them.</summary>
public enum DSASignatureFormat
{
    IeeeP1363FixedFieldConcatenation,
    Rfc3279DerSequence,
}

/// <summary>
/// Verifying ECDSA signatures against a SubjectPublicKeyInfo key, as .NET 5 does it: net48 lacks
/// ImportSubjectPublicKeyInfo and the signature formats, and Mono has no ECDsa at all
/// (ECDsa.Create throws NotImplementedException). The key and the check run through BouncyCastle.
/// </summary>
public static class ECDsaCompat
{
    private static readonly ConditionalWeakTable<ECDsa, ECPublicKeyParameters> keys = new();

    /// <summary>An ECDsa that can take a public key and verify with it, on every runtime.</summary>
    public static ECDsa Create() => new Verifier();

    extension(ECDsa ecdsa)
    {
        public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
        {
            var key = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(source.ToArray());
            keys.Remove(ecdsa);
            keys.Add(ecdsa, key);
            bytesRead = source.Length;
        }

        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
        {
            if (!keys.TryGetValue(ecdsa, out var key)) throw new CryptographicException("No public key has been imported.");
            using var hasher = IncrementalHash.CreateHash(hashAlgorithm);
            hasher.AppendData(data);
            var hash = hasher.GetHashAndReset();
            BigInteger r, s;
            if (signatureFormat == DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
            {
                var half = (key.Parameters.Curve.FieldSize + 7) / 8;
                if (signature.Length != 2 * half) return false;
                r = new BigInteger(1, signature, 0, half);
                s = new BigInteger(1, signature, half, half);
            }
            else
            {
                var sequence = (Org.BouncyCastle.Asn1.Asn1Sequence)Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(signature);
                r = ((Org.BouncyCastle.Asn1.DerInteger)sequence[0]).Value;
                s = ((Org.BouncyCastle.Asn1.DerInteger)sequence[1]).Value;
            }
            var signer = new ECDsaSigner();
            signer.Init(false, key);
            return signer.VerifySignature(hash, r, s);
        }
    }

    /// <summary>Holds no private key: it verifies only.</summary>
    private sealed class Verifier : ECDsa
    {
        public override byte[] SignHash(byte[] hash) => throw new NotSupportedException("This ECDsa only verifies.");
        public override bool VerifyHash(byte[] hash, byte[] signature) => throw new NotSupportedException("Use VerifyData with a signature format.");
    }
}
