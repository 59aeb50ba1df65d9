// Stand-in for Windows CNG's elliptic-curve Diffie-Hellman (ECDiffieHellmanCng, CngKey.Import), which Mono lacks.
// Only the members that CryptDH.cs calls; the P-256 curve work is done by BouncyCastle.Cryptography.
// Keys travel in CNG's EccPublicBlob layout: "ECK1", key length 32 (both little-endian), X, Y (big-endian).
using System.Linq;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace System.Security.Cryptography
{
    public enum ECDiffieHellmanKeyDerivationFunction { Hash }

    public class CngKey
    {
        internal static readonly ECDomainParameters Domain = new ECDomainParameters(NistNamedCurves.GetByName("P-256"));
        internal readonly ECPublicKeyParameters Key;

        internal CngKey(ECPublicKeyParameters key) { Key = key; }

        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format)
        {
            // The format is ignored and the blob header is not checked here, unlike CNG's
            // CngKey.Import, which throws on a blob that does not match the format.
            return new CngKey(new ECPublicKeyParameters(Domain.Curve.CreatePoint(
                new BigInteger(1, keyBlob, 8, 32), new BigInteger(1, keyBlob, 40, 32)), Domain));
        }

        public byte[] ToByteArray()
        {
            return new byte[] { 0x45, 0x43, 0x4B, 0x31, 32, 0, 0, 0 }
                .Concat(Key.Q.AffineXCoord.GetEncoded()).Concat(Key.Q.AffineYCoord.GetEncoded()).ToArray();
        }
    }

    public class ECDiffieHellmanCng
    {
        private readonly AsymmetricCipherKeyPair keyPair;
        public ECDiffieHellmanKeyDerivationFunction KeyDerivationFunction { get; set; }
        public CngAlgorithm HashAlgorithm { get; set; }
        public CngKey PublicKey { get { return new CngKey((ECPublicKeyParameters)keyPair.Public); } }

        public ECDiffieHellmanCng()
        {
            ECKeyPairGenerator generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(CngKey.Domain, new SecureRandom()));
            keyPair = generator.GenerateKeyPair();
        }

        // The hash of the shared secret, the X coordinate of the shared point.
        public byte[] DeriveKeyMaterial(CngKey otherPartyPublicKey)
        {
            ECDHBasicAgreement agreement = new ECDHBasicAgreement();
            agreement.Init(keyPair.Private);
            byte[] secret = BigIntegers.AsUnsignedByteArray(32, agreement.CalculateAgreement(otherPartyPublicKey.Key));
            using (System.Security.Cryptography.HashAlgorithm hash = System.Security.Cryptography.HashAlgorithm.Create(HashAlgorithm.Algorithm))
            {
                return hash.ComputeHash(secret);
            }
        }
    }
}
