/*
 * Tests the BridaVia certificate stores, CRL caches, DER template reader and certificate accessors
 * against certificates and CRLs built here with BouncyCastle. A 1024-bit RSA root signs both
 * itself and a leaf. The two test key ids let the key-id lookups be checked against known values.
 * CRLs come from the same root key and are served over HTTP by a CaServer on a free local port, so
 * the caches fetch them much as they would from a real distribution point. Each test writes into
 * its own fresh temporary folders, so the tests share only the static certificates.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BridaVia;
using BridaVia.Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using Xunit;

public class BridaViaStoreTests
{
    /// <summary>
    /// The key pairs are new on every run, so the certificates and CRLs differ each time, and the
    /// assertions compare against the generated encodings rather than fixed bytes.
    /// </summary>
    static readonly AsymmetricCipherKeyPair RootKey = NewKey(), LeafKey = NewKey();
    /// <summary>
    /// RootId is the root's subject key id and the authority key id of every certificate and CRL
    /// made here, so a lookup by key id 1,2,3,4 has to find the root.
    /// </summary>
    static readonly byte[] RootId = { 1, 2, 3, 4 }, LeafId = { 5, 6, 7, 8 };
    /// <summary>
    /// Static initializers run in textual order, so RootKey and RootId are set before MakeCert
    /// reads them for Root and Leaf; moving these two lines above the key fields would hand
    /// MakeCert nulls.
    /// </summary>
    static readonly X509Certificate Root = MakeCert("C=UA,O=Test,CN=Root", RootKey, RootId, 1, true);
    static readonly X509Certificate Leaf = MakeCert("C=UA,O=Test,CN=Leaf", LeafKey, LeafId, 77, false);

    static AsymmetricCipherKeyPair NewKey()
    {
        var g = new RsaKeyPairGenerator();
        g.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
        return g.GenerateKeyPair();
    }

    /// <summary>
    /// Every certificate gets the root's name as issuer and is signed with RootKey, which makes the
    /// root self-signed (serial 1) and the leaf issued by it (serial 77).
    /// </summary>
    static X509Certificate MakeCert(string subject, AsymmetricCipherKeyPair kp, byte[] ski, int serial, bool ca)
    {
        var g = new X509V3CertificateGenerator();
        g.SetSerialNumber(BigInteger.ValueOf(serial));
        g.SetIssuerDN(new X509Name("C=UA,O=Test,CN=Root"));
        g.SetSubjectDN(new X509Name(subject));
        g.SetNotBefore(new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        g.SetNotAfter(new DateTime(2060, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        g.SetPublicKey(kp.Public);
        g.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifier(ski));
        g.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifier(RootId));
        g.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(ca));
        g.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(ca ? KeyUsage.KeyCertSign | KeyUsage.CrlSign : KeyUsage.DigitalSignature));
        // Only the leaf carries a CRL distribution point and a policy; CertificateAndCrlFields
        // reads them back and expects the root to have no distribution points.
        if (!ca)
        {
            var dp = new DistributionPoint(new DistributionPointName(new GeneralNames(
                new GeneralName(GeneralName.UniformResourceIdentifier, "http://127.0.0.1/crl/a.crl"))), null, null);
            g.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new[] { dp }));
            g.AddExtension(X509Extensions.CertificatePolicies, false, new CertificatePolicies(new PolicyInformation(new DerObjectIdentifier("1.2.3.4"))));
        }
        return g.Generate(new Asn1SignatureFactory("SHA256WithRSA", RootKey.Private));
    }

    /// <summary>
    /// Revoked serials are given as ints; thisYear lets a test tell two CRLs for one URI apart, as
    /// with 2024 and 2025 in CrlsAreCachedInMemoryAndStorage.
    /// </summary>
    static byte[] MakeCrl(int thisYear, params int[] revoked)
    {
        var g = new X509V2CrlGenerator();
        g.SetIssuerDN(new X509Name("C=UA,O=Test,CN=Root"));
        g.SetThisUpdate(new DateTime(thisYear, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        g.SetNextUpdate(new DateTime(2060, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        foreach (int s in revoked) g.AddCrlEntry(BigInteger.ValueOf(s), DateTime.UtcNow, CrlReason.KeyCompromise);
        g.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifier(RootId));
        return g.Generate(new Asn1SignatureFactory("SHA256WithRSA", RootKey.Private)).GetEncoded();
    }

    /// <summary>
    /// The GUID in "N" form has no dashes, so each call gets a fresh folder name; the folders are
    /// not deleted afterwards.
    /// </summary>
    static string TempDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "bvs" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// Gives the DER SEQUENCE of issuer name and serial that FCM_ISSUERnSERIAL lookups take as
    /// their key.
    /// </summary>
    static byte[] IssuerAndSerial(X509Certificate c) =>
        new DerSequence(c.IssuerDN, new DerInteger(c.SerialNumber)).GetDerEncoded();

    [Fact]
    public void FindsCertificatesInFolderAndCms()
    {
        string dir = TempDir();
        File.WriteAllBytes(Path.Combine(dir, "root.cer"), Root.GetEncoded());
        // The leaf is stored under the name CertstoreCms.makeCachingFilename gives it and the root
        // as root.cer, beside a text file that is not a certificate; the lookups below still have
        // to succeed with it present.
        File.WriteAllBytes(Path.Combine(dir, CertstoreCms.makeCachingFilename(new Certificate(Leaf.GetEncoded()))), Leaf.GetEncoded());
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a certificate");
        var gen = new CmsSignedDataGenerator();
        gen.AddCertificates(CollectionUtilities.CreateStore(new[] { Root, Leaf }));
        // Passing false leaves the empty content out of the CMS, so it carries only the two
        // certificates.
        byte[] cms = gen.Generate(new CmsProcessableByteArray(new byte[0]), false).GetEncoded("DER");
        // The subject in another RDN order has the same size and bytes that differ: compareToDN compares attribute by attribute.
        byte[] leafSubjectReordered = new X509Name("CN=Leaf,O=Test,C=UA").GetDerEncoded();
        // Both finders must give the same answers for the same keys.
        foreach (CertificateFinder f in new CertificateFinder[] { new CertstoreDir(dir), new CertstoreCms(cms) })
        {
            Assert.Equal(Leaf.GetEncoded(), f.findCertificate(CertificateFinder.FCM_ISSUERnSERIAL, IssuerAndSerial(Leaf)));
            Assert.Equal(Root.GetEncoded(), f.findCertificate(CertificateFinder.FCM_KEYID, RootId));
            Assert.Equal(Leaf.GetEncoded(), f.findCertificate(CertificateFinder.FCM_SUBJECT, leafSubjectReordered));
            // The three null cases are an unknown key id, a subject whose CN is "Lea" instead of
            // "Leaf", and serial 78 under the root's issuer name, which no certificate has.
            Assert.Null(f.findCertificate(CertificateFinder.FCM_KEYID, new byte[] { 9 }));
            Assert.Null(f.findCertificate(CertificateFinder.FCM_SUBJECT, new X509Name("C=UA,O=Test,CN=Lea").GetDerEncoded()));
            Assert.Null(f.findCertificate(CertificateFinder.FCM_ISSUERnSERIAL,
                new DerSequence(Root.IssuerDN, new DerInteger(78)).GetDerEncoded()));
        }
    }

    [Fact]
    public void CrlsAreCachedInMemoryAndStorage()
    {
        string crlDir = TempDir(), storage = TempDir(), certs = TempDir();
        foreach (string n in new[] { "a", "b", "c" }) File.WriteAllBytes(Path.Combine(crlDir, n + ".crl"), MakeCrl(2024, 77));
        // Listening on port 0 makes the OS pick a free port; the listener is stopped at once so
        // that CaServer can bind to that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        using var server = new CaServer(port, crlDir, certs);
        server.Start();
        string Uri(string n) => "http://127.0.0.1:" + port + "/crl/" + n + ".crl";
        int cchs;

        // With 2 here, loading a, b and then c leaves a out of memory, as the assertions below
        // show.
        var cache = new CertificateDirHttpMemoryCache(certs, certs, null, 0, null, null, 2, storage);
        CertRevocationList a = cache.getCrl(Uri("a"), out cchs);
        // Serials are passed as big-endian bytes: 77 is revoked and 78 is not, and the first load
        // reports 0 in cchs.
        Assert.True(a.isRevoked(new byte[] { 77 }) && !a.isRevoked(new byte[] { 78 }) && cchs == 0);
        File.Delete(Path.Combine(crlDir, "a.crl"));
        // Once a's file is gone, the same object is expected back, with the status set here coming
        // out through cchs as 1.
        cache.setCrlStatus(Uri("a"), 1, DateTime.UtcNow);
        Assert.Same(a, cache.getCrl(Uri("a"), out cchs));
        Assert.Equal(1, cchs);
        Assert.NotNull(cache.getCrl(Uri("b"), out cchs));
        Assert.NotNull(cache.getCrl(Uri("c"), out cchs)); // replaces a, the least recently used
        Assert.Null(cache.getCrl(Uri("a"), out cchs));

        File.Delete(Path.Combine(crlDir, "b.crl"));
        // A second cache on the same storage folder still finds b after its file was deleted, so
        // the first cache must have written b to storage.
        var cache2 = new CertificateDirHttpMemoryCache(certs, certs, null, 0, null, null, 2, storage);
        Assert.NotNull(cache2.getCrl(Uri("b"), out cchs));
        File.WriteAllBytes(Path.Combine(crlDir, "b.crl"), MakeCrl(2025));
        // After status 2 is set, the expected result is the rewritten file, told apart by its
        // thisUpdate year of 2025.
        cache2.setCrlStatus(Uri("b"), 2, DateTime.UtcNow);
        Assert.Equal(2025, cache2.getCrl(Uri("b"), out cchs).getThisUpdate().Year);

        // The cache without memory or storage has nothing to fall back on, so once c's file is
        // deleted it gives null.
        var plain = new CertificateDirHttpCache(certs, certs, null, 0, null, null);
        Assert.NotNull(plain.getCrl(Uri("c"), out cchs));
        File.Delete(Path.Combine(crlDir, "c.crl"));
        Assert.Null(plain.getCrl(Uri("c"), out cchs));
    }

    [Fact]
    public void DdecTemplateLetters()
    {
        byte[] der = Leaf.GetEncoded();
        Assert.Equal(Leaf.CertificateStructure.TbsCertificate.GetDerEncoded(), Ddec.TryGetElementBuf(der, "Ss"));
        // The 4 skipped bytes are the tag, 0x82 and the two length bytes, since this TBS is longer
        // than 255 bytes.
        Assert.Equal(Leaf.GetTbsCertificate().Skip(4).ToArray(), Ddec.TryGetElementBuf(der, "SS")); // 0x82 length
        Assert.Equal(der.Length, Ddec.DerGetTotalSize(der));
        // The signature algorithm inside the TBS is sha256WithRSAEncryption, from the
        // SHA256WithRSA factory used in MakeCert.
        Assert.Equal("1.2.840.113549.1.1.11", Ddec.TryGetElementOid(new Pointer(der), "SsSD"));
        Assert.Equal(0, Ddec.DerGetElementInt(der, "SSEI", out int version));
        // The version INTEGER 2 stands for an X.509 v3 certificate.
        Assert.Equal(2, version);
        // Lowercase e3 is expected to give the [3] extensions element itself (tag A3), while E3
        // followed by s gives the SEQUENCE inside it (tag 30).
        Assert.Equal(0xA3, Ddec.TryGetElementBuf(der, "SSeissssse3")[0]);
        Assert.Equal(0x30, Ddec.TryGetElementBuf(der, "SSeisssssE3s")[0]);
        // The expected value is the key bits without the BIT STRING's unused-bits byte, which is
        // what GetOctets returns.
        Assert.Equal(Leaf.CertificateStructure.SubjectPublicKeyInfo.PublicKey.GetOctets(), Ddec.TryGetElementBuf(der, "SSeissssSsG"));
        Assert.Equal(Encoding.UTF8.GetBytes("Leaf"), Ddec.TryGetElementBuf(new Certificate(der).getSubject(), "f2.5.4.3X"));

        Ddec.DerSearchRec r;
        Ddec.DerFindElementInit(der, "SS", out r);
        int n = 0;
        while (Ddec.DerFindNextElement(ref r) == Ddec.DERRET_OK) n++;
        // A v3 TBS has 8 children: version [0], serial, signature algorithm, issuer, validity,
        // subject, public key info and extensions [3].
        Assert.Equal(8, n);

        // Application [28] holding context primitive [6], a negative INTEGER and a long OCTET STRING.
        var e = new DerEncoder();
        // 0x7C is application class, constructed, tag number 28 (0x60 | 0x1C).
        e.SpecificBegin(0x7C);
        e.addSpecific(0x86, new byte[] { 0xAB });
        // -129 needs two bytes in two's complement (FF 7F), and the 300-byte value needs a
        // long-form 0x82 length.
        e.addInteger(-129);
        e.addSpecific(0x04, new byte[300]);
        e.SpecificEnd();
        byte[] t = e.getEncoded();
        Assert.Equal(new byte[] { 0xAB }, Ddec.TryGetElementBuf(t, "E28Y6"));
        Assert.Equal(0, Ddec.DerGetElementInt(t, "E28y6I", out int neg));
        Assert.Equal(-129, neg);
        Assert.Equal(300, Ddec.TryGetElementBuf(t, "E28y6iQ").Length);

        // Wrong tags, missing elements and null input fail with a code and a null value.
        Assert.NotEqual(0, Ddec.DerGetElementBuf(der, "U", out byte[] b));
        Assert.Null(b);
        Assert.NotEqual(0, Ddec.DerGetElementOid(t, "E28Y5", out string oid));
        Assert.Null(oid);
        // After the INTEGER and the OCTET STRING there is nothing left for the final Q to match.
        Assert.NotEqual(0, Ddec.DerGetElementBuf(t, "E28y6iqQ", out b));
        Assert.NotEqual(0, Ddec.DerGetElementInt((byte[])null, "S", out int z));
        Assert.Null(Ddec.TryGetElementBuf(new Certificate(der).getSubject(), "f2.5.4.99X"));
        // The search is set up with "E" on a certificate that begins with a SEQUENCE, so the first
        // step already fails.
        Ddec.DerFindElementInit(der, "E", out r);
        Assert.NotEqual(0, Ddec.DerFindNextElement(ref r));
    }

    [Fact]
    public void CertificateAndCrlFields()
    {
        var c = new Certificate(Leaf.GetEncoded());
        Assert.Equal(new[] { "http://127.0.0.1/crl/a.crl" }, c.getCrlDistributionPoints());
        Assert.Equal(new[] { "1.2.3.4" }, c.getPolicies());
        Assert.Equal(RootId, c.getAuthorityKeyIdentifier());
        Assert.False(c.isCA());
        // The key usage comes back with RFC 5280 bit numbers counted from bit 0: digitalSignature
        // is bit 0, giving 1 for the leaf, and keyCertSign and cRLSign are bits 5 and 6 for the
        // root.
        Assert.Equal(1, c.getKeyUsage());
        // DateTime equality compares ticks only, so the Unspecified-kind value equals the UTC
        // notAfter.
        Assert.Equal(new DateTime(2060, 1, 1), c.getNotAfter());
        var root = new Certificate(Root.GetEncoded());
        Assert.True(root.isCA());
        Assert.Equal((1 << 5) | (1 << 6), root.getKeyUsage());
        Assert.Empty(root.getCrlDistributionPoints());

        var crl = new CertRevocationList(MakeCrl(2024, 77, 300));
        // Serial 300 is 0x012C, so it is matched as the bytes 01 2C.
        Assert.True(crl.isRevoked(new byte[] { 0x01, 0x2C }));
        Assert.Equal(RootId, crl.getAuthorityKeyIdentifier());
        // An empty SEQUENCE as a CRL and an empty SET as a certificate are both expected to throw
        // CertificateException.
        Assert.Throws<CertificateException>(() => new CertRevocationList(new byte[] { 0x30, 0x00 }));
        Assert.Throws<CertificateException>(() => new Certificate(new byte[] { 0x31, 0x00 }));

        // The skeleton AuthEngine wraps around a bare public key.
        var e = new DerEncoder();
        // The inner SEQUENCE holds INTEGER 1, four empty SEQUENCEs and the leaf's public key info;
        // the outer one adds an empty algorithm SEQUENCE and an empty BIT STRING.
        e.SeqBegin();
        e.SeqBegin();
        e.addInteger(1);
        for (int i = 0; i < 4; i++) e.addSpecific(0x30, null, 0);
        e.addObject(Leaf.CertificateStructure.SubjectPublicKeyInfo.GetDerEncoded());
        e.SeqEnd();
        e.addSpecific(0x30, null, 0);
        e.addBitstring(null, 0, 0);
        e.SeqEnd();
        var s = new Certificate(e.getEncoded());
        Assert.Equal("1.2.840.113549.1.1.1", s.getPublicKeyAlgOid());
        // With empty validity and algorithm elements, the accessors are expected to give
        // DateTime.MinValue and null rather than throw.
        Assert.Equal(DateTime.MinValue, s.getNotBefore());
        Assert.Null(s.getSignatureAlgOid());
        Assert.Null(s.getAuthorityKeyIdentifier());
    }
}
