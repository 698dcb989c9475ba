// Stand-in for the CNG ECDSA types that Mono lacks (its CngKey.Import throws NotImplementedException),
// compiled in place of System.Core's on non-Windows builds. Only P-256 public keys in the "ECS1" blob
// and SHA-256 verification, handed on to BouncyCastle.
using System;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace System.Security.Cryptography {
    internal sealed class CngKeyBlobFormat {
        internal static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat();
    }

    internal sealed class CngAlgorithm {
        internal static readonly CngAlgorithm Sha256 = new CngAlgorithm();
    }

    internal sealed class CngKey : IDisposable {
        internal ECPublicKeyParameters Public;

        // BCRYPT_ECCKEY_BLOB: "ECS1", key length 32 (little endian), then X and Y.
        internal static CngKey Import(byte[] blob, CngKeyBlobFormat format) {
            if (blob == null || blob.Length != 72 || blob[0] != 'E' || blob[1] != 'C' || blob[2] != 'S' || blob[3] != '1'
                || BitConverter.ToInt32(blob, 4) != 32)
                throw new CryptographicException("Unsupported key blob.");
            var curve = NistNamedCurves.GetByName("P-256");
            try {
                var point = curve.Curve.ValidatePoint(new BigInteger(1, blob, 8, 32), new BigInteger(1, blob, 40, 32));
                return new CngKey { Public = new ECPublicKeyParameters(point, new ECDomainParameters(curve)) };
            } catch (ArgumentException e) {
                throw new CryptographicException("The key is not a point on the curve.", e);
            }
        }

        public void Dispose() { }
    }

    internal sealed class ECDsaCng : IDisposable {
        private readonly CngKey key;
        internal ECDsaCng(CngKey key) { this.key = key; }
        internal CngAlgorithm HashAlgorithm { get; set; }

        // The signature is IEEE P1363: R then S, 32 bytes each.
        internal bool VerifyData(byte[] data, byte[] signature) {
            if (signature == null || signature.Length != 64) return false;
            var digest = new Sha256Digest();
            var hash = new byte[digest.GetDigestSize()];
            digest.BlockUpdate(data, 0, data.Length);
            digest.DoFinal(hash, 0);
            var signer = new ECDsaSigner();
            signer.Init(false, key.Public);
            return signer.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }

        public void Dispose() { }
    }
}
