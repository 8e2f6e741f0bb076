/*
 * Tests the ID card library's reader handling, cryptographic primitives and certificate path
 * validation under xUnit. The reader tests run with no card present and check the error codes that
 * connect reports and the refusal of collectData. The other tests make P-256 keys and certificates
 * with BouncyCastle and check that the library's verifiers, CMAC, OFB cipher, BAC key derivation
 * and secure messaging give the expected outputs. The helpers P256, Explicit, Cert and H keep no
 * state, so Algs is the only object the tests share.
 */
using System;
using System.Linq;
using System.Text;
using BridaVia;
using BridaVia.Algorithms;
using BridaVia.Certificates;
using BridaVia2;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using UaIdRLib;
using Xunit;

// Readers of pcscd's vpcd driver, with no card attached; shared with the card tests.
[Collection("Card")]
public class UaIdRLibReaderTests
{
    [Fact]
    public void ConnectFindsReadersWithoutCard()
    {
        var r = new IdCardReader();
        Assert.False(r.connect());
        Assert.Equal(IdCardReader.ER_NO_CARD, r.getLastErrorCode());
        // The highspeed mode is kept on the reader and checked by the next connect, so the second
        // failed connect reports ER_NO_HIGHSPEED instead of ER_NO_CARD.
        r.setHighspeedMode(1);
        Assert.False(r.connect());
        Assert.Equal(IdCardReader.ER_NO_HIGHSPEED, r.getLastErrorCode());
        Assert.Throws<ArgumentException>(() => r.setHighspeedMode(0x100));
    }

    [Fact]
    public void CollectDataNeedsConnection()
    {
        // The exact message text is asserted, so rewording the "Not connected" exception breaks
        // this test.
        var e = Assert.Throws<IdCardReaderException>(() => new IdCardReader().collectData(IdCardReader.CM_BASIC, IdCardReader.VM_MANUAL, "123456"));
        Assert.Equal("Not connected", e.Message);
    }
}

public class UaIdRLibTests
{
    /// <summary>
    /// Every verifier, cipher and MAC in these tests is requested from this one factory by its OID.
    /// </summary>
    static readonly InternationalAlgFactory2 Algs = new InternationalAlgFactory2();
    /// <summary>
    /// Convert.FromHexString accepts either letter case and throws FormatException on an odd number
    /// of digits.
    /// </summary>
    static byte[] H(string hex) => Convert.FromHexString(hex);

    static AsymmetricCipherKeyPair P256()
    {
        // Each call makes a fresh random key on the named curve secp256r1, so signatures change
        // between runs and are only checked for validity.
        var g = new ECKeyPairGenerator();
        g.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        return g.GenerateKeyPair();
    }

    // The same public key with the curve given by its parameters instead of its name.
    static AsymmetricKeyParameter Explicit(AsymmetricKeyParameter pub)
    {
        var k = (ECPublicKeyParameters)pub;
        // The curve, generator, order and cofactor are copied into unnamed domain parameters, so
        // the certificate carries the curve in full instead of as an OID.
        return new ECPublicKeyParameters(k.Q, new ECDomainParameters(k.Parameters.Curve, k.Parameters.G, k.Parameters.N, k.Parameters.H));
    }

    static X509Certificate Cert(string subject, AsymmetricKeyParameter pub, AsymmetricKeyParameter signer, string issuer, bool ca, string crlUri = null)
    {
        var g = new X509V3CertificateGenerator();
        // The serial comes from the current tick count, so it changes from run to run.
        g.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
        g.SetIssuerDN(new X509Name(issuer));
        g.SetSubjectDN(new X509Name(subject));
        // Starting the validity a day back keeps a check made at the current time inside the
        // window.
        g.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        g.SetNotAfter(DateTime.UtcNow.AddYears(1));
        g.SetPublicKey(pub);
        if (ca)
            g.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(0));
        if (crlUri != null)
            g.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new[] { new DistributionPoint(
                new DistributionPointName(new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, crlUri))), null, null) }));
        // The certificate is self-signed when signer is the private half of pub.
        return g.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", signer));
    }

    [Fact]
    public void EcX962VerifiesBouncyCastleSignatures()
    {
        var kp = P256();
        var named = Cert("CN=Named", kp.Public, kp.Private, "CN=Named", false);
        // Both certificates carry the same key pair, so only the encoding of the curve differs
        // between them.
        var expl = Cert("CN=Explicit", Explicit(kp.Public), kp.Private, "CN=Explicit", false);

        // One message whose SHA-256 has its top bit set, one whose top bit is clear.
        var msgs = Enumerable.Range(0, 64).Select(i => Encoding.ASCII.GetBytes("message " + i))
            .GroupBy(m => DigestUtilities.CalculateDigest("SHA-256", m)[0] >= 0x80).Select(g => g.First()).ToArray();
        // With 64 messages, missing either case is very unlikely, and if it happens this check
        // fails instead of quietly testing only one case.
        Assert.Equal(2, msgs.Length);
        var signer = new ECDsaSigner();
        signer.Init(true, kp.Private);
        foreach (var crt in new[] { expl, named })
            foreach (var m in msgs)
            {
                var rs = signer.GenerateSignature(DigestUtilities.CalculateDigest("SHA-256", m));
                // ECDsaSigner returns raw r and s, which are wrapped here as a DER SEQUENCE of two
                // INTEGERs, the form the verifier is given.
                var sig = new DerSequence(new DerInteger(rs[0]), new DerInteger(rs[1])).GetEncoded();
                // The OID 1.2.840.10045.4.3.2 is ecdsa-with-SHA256, and the key comes from the
                // certificate.
                var v = Algs.getVerifierAlg(null, null, "1.2.840.10045.4.3.2", null, new Certificate(crt.GetEncoded()));
                v.update(m);
                Assert.True(v.verify(sig));
                // The verifier is reused after verify, and one extra zero byte changes the hash,
                // so this signature must now be refused.
                v.update(m.Concat(new byte[] { 0 }).ToArray());
                Assert.False(v.verify(sig));
            }

        // SHA-384 on P-256: only the hash's leftmost 256 bits count.
        var rs384 = signer.GenerateSignature(DigestUtilities.CalculateDigest("SHA-384", msgs[0]));
        var sig384 = new DerSequence(new DerInteger(rs384[0]), new DerInteger(rs384[1])).GetEncoded();
        // ecdsa-with-SHA384 makes the verifier hash with SHA-384 and, as the signer does, keep
        // only the hash's leftmost 256 bits for the P-256 order.
        var v384 = Algs.getVerifierAlg(null, null, "1.2.840.10045.4.3.3", null, new Certificate(named.GetEncoded()));
        v384.update(msgs[0]);
        Assert.True(v384.verify(sig384));

        // A key in compressed form is not read, so the signature is refused.
        var spki = new SubjectPublicKeyInfo(new AlgorithmIdentifier(X9ObjectIdentifiers.IdECPublicKey, SecObjectIdentifiers.SecP256r1),
            ((ECPublicKeyParameters)kp.Public).Q.GetEncoded(true));
        // Only the subject public key info is filled in, and its point uses the compressed
        // encoding from GetEncoded(true). Every other field is an empty placeholder.
        var compressed = new Certificate(new DerSequence(new DerSequence(new DerInteger(1), new DerSequence(), new DerSequence(),
            new DerSequence(), new DerSequence(), spki), new DerSequence(), new DerBitString(new byte[0])).GetEncoded());
        var vc = Algs.getVerifierAlg(null, null, "1.2.840.10045.4.3.3", null, compressed);
        vc.update(msgs[0]);
        Assert.False(vc.verify(sig384));
    }

    [Fact]
    public void AesCmacMatchesRfc4493()
    {
        var key = H("2B7E151628AED2A6ABF7158809CF4F3C");
        var msg = H("6BC1BEE22E409F96E93D7E117393172AAE2D8A571E03AC9C9EB76FAC45AF8E5130C81C46A35CE411");
        // The same instance is reused, so getDigest must reset it. Prefixes of 0, 16 and 40 bytes
        // give an empty message, exactly one block, and two blocks plus 8 bytes.
        var mac = new MacingAesCMAC(128, 16, null, key);
        foreach (var (len, tag) in new[] { (0, "BB1D6929E95937287FA37D129B756746"),
            (16, "070A16B46B4D4144F79BDD9DD04A287C"), (40, "DFA66747DE9AE63030CA32611497C827") })
        {
            mac.update(msg, 0, len);
            Assert.Equal(tag, Convert.ToHexString(mac.getDigest()));
        }
    }

    [Fact]
    public void AesOfbMatchesSp800_38a()
    {
        // The IV is given as a DER OCTET STRING: tag 04, length 16, then the 16 IV bytes.
        var iv = H("0410000102030405060708090A0B0C0D0E0F");
        var data = H("6BC1BEE22E409F96E93D7E117393172AAE2D8A571E03AC9C9EB76FAC45AF8E5130C81C46");
        // In OFB mode 36 bytes, two blocks plus 4, are processed in place without padding, so the
        // length does not change.
        new ContentEncryptionAes2(128, 3, 0, iv, H("2B7E151628AED2A6ABF7158809CF4F3C")).encryptFinal(data, 0, 36, out int n);
        Assert.Equal("3B3FD92EB72DAD20333449F8E83CFB4A7789508D16918F03F53C52DAC54ED8259740051E", Convert.ToHexString(data));
        // A fresh instance restarts the keystream from the IV, and XOR with the same keystream
        // gives back the plaintext.
        new ContentEncryptionAes2(128, 3, 0, iv, H("2B7E151628AED2A6ABF7158809CF4F3C")).decryptFinal(data, 0, 36, out n);
        Assert.Equal("6BC1BEE22E409F96E93D7E117393172AAE2D8A571E03AC9C9EB76FAC45AF8E5130C81C46", Convert.ToHexString(data));
    }

    [Fact]
    public void BacAndSecureMessagingMatchIcaoWorkedExample()
    {
        // ICAO Doc 9303 Part 11, appendix D: MRZ information L898902C<369080619406236.
        var bac = new BacEngine();
        // The MRZ lines are joined with a newline, and the key seed is derived from them.
        bac.setMechanism("P<UTOERIKSSON<<ANNA<MARIA<<<<<<<<<<<<<<<<<<<\nL898902C<3UTO6908061F9406236ZE184226B<<<<<10");
        // K_Enc: E(RND.IFD || RND.ICC || K.IFD) gives the example's E_IFD.
        var s = H("781723860C06C2264608F919887022120B795240CB7049B01C19B33E32804F0B");
        var eIfd = new byte[32];
        bac.getSecmCryptAlg().encryptFinal(s, 0, 32, eIfd, 0);
        Assert.Equal("72C29C2371CC9BDB65B779B8E8D37B29ECC154AA56A8799FAE2F498F76ED92F2", Convert.ToHexString(eIfd));
        // K_MAC: retail MAC of E_IFD with padding method 2 gives M_IFD.
        var mac = bac.getSecmMacAlg();
        // The padding block is added by hand, so the MAC's input is already a multiple of 8 bytes.
        mac.update(eIfd);
        mac.update(H("8000000000000000"));
        Assert.Equal("5F1448EEA8AD90A7", Convert.ToHexString(mac.getDigest()));

        // An extended document number (AB123456789, check digit 5) gives the same keys from a TD1 and a TD3 MRZ.
        var td1 = new BacEngine();
        // A TD1 MRZ has three 30-character lines and a TD3 MRZ has two 44-character lines, and the
        // extended number overflows into optional data in different places in each.
        td1.setMechanism("I<UKRAB1234567<895<<<<<<<<<<<<\n8501017M3001012UKR<<<<<<<<<<<0\nNAME<<X<<<<<<<<<<<<<<<<<<<<<<<");
        var td3 = new BacEngine();
        td3.setMechanism("P<UKRNAME<<X<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<\nAB1234567<UKR8501017M3001012895<<<<<<<<<<<00");
        byte[] b1 = new byte[8], b3 = new byte[8];
        td1.getSecmCryptAlg().encryptFinal(s, 0, 8, b1, 0);
        td3.getSecmCryptAlg().encryptFinal(s, 0, 8, b3, 0);
        // Equal ciphertext for the same block shows that both engines derived the same encryption
        // key.
        Assert.Equal(b1, b3);

        // A truncated IV stops the cipher's constructor, and its finalizer must not end the process.
        foreach (var oid in new[] { "0.4.0.127.0.7.2.2.4.2.1", "0.4.0.127.0.7.2.2.4.2.2" })
            Assert.ThrowsAny<ArgumentException>(() => Algs.getEncryptionAlg(oid, H("0410AABB"), new byte[16]));
        // Running finalizers here means a crash in a half-built cipher's finalizer fails this
        // test, not some later one.
        GC.Collect();
        GC.WaitForPendingFinalizers();

        // Protected SELECT EF.COM with KS_Enc, KS_MAC and SSC 887022120C06C227.
        var enc = Algs.getEncryptionAlg("0.4.0.127.0.7.2.2.4.2.1", null, H("979EC13B1CBFE9DCD01AB0FED307EAE5"));
        var data = H("011E800000000000");
        // The input and output are the same array, and 8 bytes make one block.
        enc.encryptFinal(data, 0, 8, data, 0);
        Assert.Equal("6375432908C044F6", Convert.ToHexString(data));
        var sm = Algs.getMacingAlg("0.4.0.127.0.7.2.2.4.2.1", null, H("F1CB1F1FB5ADF208806B89DC579DC1F8"));
        // The MAC input begins with the SSC, followed by the padded header and the encrypted data
        // object.
        sm.update(H("887022120C06C2270CA4020C800000008709016375432908C044F68000000000"));
        Assert.Equal("BF8B92D635FF24F8", Convert.ToHexString(sm.getDigest()));
    }

    [Fact]
    public void NoCrlCachePassesCertificateWithUnservedCrl()
    {
        var caKey = P256();
        // The CA key uses explicit curve parameters, so the chain check has to handle an unnamed
        // curve.
        var ca = Cert("C=UA,CN=Test CA", Explicit(caKey.Public), caKey.Private, "C=UA,CN=Test CA", true);
        var leaf = new Certificate(Cert("C=UA,CN=Leaf", P256().Public, caKey.Private, "C=UA,CN=Test CA", false,
            "http://127.0.0.1:9/none.crl").GetEncoded());
        var trusted = new CertstoreCms(null);
        trusted.addCertificate(ca.GetEncoded());
        int res;
        Assert.False(new CertificatePathValidator(Algs, new CertificateConstructedCache(trusted, null, null))
            .validate(leaf, DateTime.Now, null, out res));
        // The default cache requires a CRL, so validation fails with ERR_CRL_MISSING.
        Assert.Equal(CertificatePathValidator.ERR_CRL_MISSING, res);
        // The NoCRL cache skips the revocation step, so the same leaf validates.
        Assert.True(new CertificatePathValidator(Algs, new CertificateConstructedCacheNoCRL(trusted, null, null))
            .validate(leaf, DateTime.Now, null, out res));
    }
}
