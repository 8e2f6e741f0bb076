// Stand-in chip helper: DSTU 4145 keys, signatures and certificates (the signers of the Ukrainian files
// 0120-0122), made with BouncyCastle: curve 1.2.804.2.1.1.1.1.3.1.1.2.6 and the default DKE.
using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.UA;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace VirtualIdCard
{
    public static class DstuCertificates
    {
        public const string SignatureOid = "1.2.804.2.1.1.1.1.3.1.1"; // DSTU 4145, little-endian
        static readonly DerObjectIdentifier curveOid = new DerObjectIdentifier(SignatureOid + ".2.6");
        static readonly SecureRandom random = new SecureRandom();

        // the curve and DKE named by a certificate's DSTU 4145 key
        static Dstu4145Params Params(byte[] cert) =>
            Dstu4145Params.GetInstance(new X509CertificateParser().ReadCertificate(cert).SubjectPublicKeyInfo.Algorithm.Parameters);

        public static byte[] Sign(BigInteger d, byte[] cert, byte[] data) => Sign(d, Params(cert), data);

        // GOST 34.311 hash (S-box from the DKE, else the default one), DSTU 4145 signature: r then s, each
        // little-endian and half the length
        static byte[] Sign(BigInteger d, Dstu4145Params dp, byte[] data)
        {
            ECDomainParameters domain = Dstu4145NamedCurves.GetByOid(dp.NamedCurve);
            byte[] dke = dp.Dke != null ? dp.Dke.GetOctets() : Dstu4145Params.GetDefaultDke().GetOctets();
            byte[] sbox = new byte[128];
            for (int i = 0; i < 64; i++)
            {
                sbox[2 * i] = (byte)(dke[i] >> 4);
                sbox[2 * i + 1] = (byte)(dke[i] & 0x0F);
            }
            byte[] hash = DigestUtilities.DoFinal(new Gost3411Digest(sbox), data);
            var signer = new Dstu4145Signer();
            signer.Init(true, new ParametersWithRandom(new ECPrivateKeyParameters(d, domain), random));
            BigInteger[] rs = signer.GenerateSignature(hash);
            int half = (domain.N.BitLength + 7) / 8;
            byte[] r = BigIntegers.AsUnsignedByteArray(half, rs[0]), s = BigIntegers.AsUnsignedByteArray(half, rs[1]);
            Array.Reverse(r);
            Array.Reverse(s);
            return Arrays.Concatenate(r, s);
        }

        // A new key and its certificate (valid from yesterday for ten years), issued by issuerKey /
        // issuerCert, or self-signed when issuerCert is null; ca: a CA certificate (keyCertSign).
        public static (BigInteger Key, byte[] Certificate) Make(string commonName, bool ca, BigInteger issuerKey = null, byte[] issuerCert = null)
        {
            var dp = new Dstu4145Params(curveOid);
            ECDomainParameters domain = Dstu4145NamedCurves.GetByOid(curveOid);
            BigInteger d = BigIntegers.CreateRandomInRange(BigInteger.One, domain.N.Subtract(BigInteger.One), random);
            byte[] q = Dstu4145PointEncoder.EncodePoint(domain.G.Multiply(d).Negate().Normalize());
            Array.Reverse(q);
            var alg = new AlgorithmIdentifier(new DerObjectIdentifier(SignatureOid), dp);
            var spki = new SubjectPublicKeyInfo(alg, new DerOctetString(q));
            var subject = new X509Name("C=UA,O=Test,CN=" + commonName);
            X509Certificate issuer = issuerCert == null ? null : new X509CertificateParser().ReadCertificate(issuerCert);

            var ext = new X509ExtensionsGenerator();
            if (ca) ext.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            ext.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(ca ? KeyUsage.KeyCertSign | KeyUsage.CrlSign : KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            SubjectKeyIdentifier ski = X509ExtensionUtilities.CreateSubjectKeyIdentifier(spki);
            ext.AddExtension(X509Extensions.SubjectKeyIdentifier, false, ski);
            byte[] aki = issuer == null ? ski.GetKeyIdentifier()
                : Asn1OctetString.GetInstance(issuer.GetExtensionValue(X509Extensions.SubjectKeyIdentifier).GetOctets()).GetOctets();
            ext.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifier(aki));

            var tbs = new V3TbsCertificateGenerator();
            tbs.SetSerialNumber(new DerInteger(new BigInteger(63, random).Add(BigInteger.One)));
            tbs.SetSignature(new AlgorithmIdentifier(new DerObjectIdentifier(SignatureOid)));
            tbs.SetIssuer(issuer == null ? subject : issuer.SubjectDN);
            tbs.SetStartDate(new Time(DateTime.UtcNow.Date.AddDays(-1)));
            tbs.SetEndDate(new Time(DateTime.UtcNow.Date.AddYears(10)));
            tbs.SetSubject(subject);
            tbs.SetSubjectPublicKeyInfo(spki);
            tbs.SetExtensions(ext.Generate());
            TbsCertificateStructure t = tbs.GenerateTbsCertificate();
            byte[] sig = issuer == null ? Sign(d, dp, t.GetEncoded(Asn1Encodable.Der)) : Sign(issuerKey, issuerCert, t.GetEncoded(Asn1Encodable.Der));
            byte[] cert = new DerSequence(t, new AlgorithmIdentifier(new DerObjectIdentifier(SignatureOid)),
                new DerBitString(new DerOctetString(sig).GetEncoded())).GetEncoded(Asn1Encodable.Der);
            return (d, cert);
        }
    }
}
