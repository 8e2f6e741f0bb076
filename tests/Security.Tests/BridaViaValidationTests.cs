/*
 * Builds short-lived three-level certificate chains in memory, with RSA or DSTU 4145 keys, and
 * runs them through the BridaVia path validator, the CMS verifier, the key-store chain lookup, the
 * digests and the DSTU verifier. Key pairs a private key with a signing delegate. Cert signs a TBS
 * structure with the issuer's Key, and MakeChain links Root, Inter and End so each child's
 * authority key id equals its issuer's subject key id. Cache puts Root in the first (trusted)
 * store and Inter in the second, and Check asserts that the boolean result agrees with the
 * returned code. Tests that need HTTP serve a fresh temp directory through CaServer on a port from
 * FreePort.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BridaVia;
using BridaVia.Algorithms;
using BridaVia.Certificates;
using BridaVia.KeyStores;
using BridaVia.Transport;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.UA;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using Xunit;
using V = BridaVia.Certificates.CertificatePathValidator;

public class BridaViaValidationTests
{
    static readonly SecureRandom Rnd = new SecureRandom();
    /// <summary>
    /// Captured once, so every certificate, revocation list and validation time in a run is
    /// measured from the same instant; certificates start one day before it.
    /// </summary>
    static readonly DateTime Now = DateTime.UtcNow;
    static readonly InternationalAlgFactory Algs = new InternationalAlgFactory();
    /// <summary>
    /// Used in the DSTU signature test as the signature algorithm id passed to getVerifierAlg.
    /// </summary>
    const string DstuOid = "1.2.804.2.1.1.1.1.3.1.1";

    // A key pair with its SubjectPublicKeyInfo and how it signs a certificate.
    class Key
    {
        public AsymmetricKeyParameter Private;
        public SubjectPublicKeyInfo Spki;
        public AlgorithmIdentifier SigAlg;
        public Func<byte[], byte[]> Sign;       // signature value in the project's format
        public bool Wrap;                       // DSTU: the certificate holds it in an OCTET STRING
        /// <summary>
        /// SHA-1 of the raw public key bits. Cert writes it as the subject key id of a key's own
        /// certificate and as the authority key id of every certificate that key signs.
        /// </summary>
        public byte[] Id => DigestUtilities.CalculateDigest("SHA1", Spki.PublicKeyData.GetBytes());
    }

    static Key Rsa()
    {
        var g = new RsaKeyPairGenerator();
        g.Init(new KeyGenerationParameters(Rnd, 512));   // small: the tests make many keys
        var kp = g.GenerateKeyPair();
        return new Key
        {
            Private = kp.Private,
            Spki = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(kp.Public),
            SigAlg = new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption, DerNull.Instance),
            Sign = tbs =>
            {
                var s = SignerUtilities.GetSigner("SHA256WITHRSA");
                s.Init(true, kp.Private);
                s.BlockUpdate(tbs, 0, tbs.Length);
                return s.GenerateSignature();
            }
        };
    }

    /// <summary>
    /// DSTU values are stored little-endian, so big-endian encodings from the library are flipped
    /// with this.
    /// </summary>
    static byte[] Rev(byte[] b) => b.Reverse().ToArray();

    // DSTU 4145 key on a named 257-bit curve, default DKE; GOST 34.311 hash; r then s little-endian.
    static Key Dstu()
    {
        var curve = Dstu4145NamedCurves.GetOids()[6];
        var g = new Dstu4145KeyPairGenerator();
        g.Init(new ECKeyGenerationParameters(Dstu4145NamedCurves.GetByOid(curve), Rnd));
        var kp = g.GenerateKeyPair();
        var pub = (ECPublicKeyParameters)kp.Public;
        // Unpacks the 64-byte DKE into a 128-entry S-box holding one 4-bit value per byte, high
        // nibble first: a DKE byte 0xA3 becomes entries 10 then 3.
        byte[] dke = Dstu4145Params.GetDefaultDke().GetOctets();
        byte[] sbox = new byte[128];
        for (int i = 0; i < 64; i++)
        {
            sbox[2 * i] = (byte)(dke[i] >> 4);
            sbox[2 * i + 1] = (byte)(dke[i] & 15);
        }
        // Byte length of each of r and s, rounded up from the bit length of the curve order; an
        // order of 256 bits would give (256+7)/8 = 32 bytes each, 64 for the signature.
        int half = (pub.Parameters.N.BitLength + 7) / 8;
        return new Key
        {
            Private = kp.Private,
            Spki = new SubjectPublicKeyInfo(new AlgorithmIdentifier(UAObjectIdentifiers.dstu4145le, new Dstu4145Params(curve)),
                new DerOctetString(Rev(Dstu4145PointEncoder.EncodePoint(pub.Q)))),
            SigAlg = new AlgorithmIdentifier(UAObjectIdentifiers.dstu4145le),
            Wrap = true,
            Sign = data =>
            {
                // Dstu4145Signer takes a ready hash, so the data is hashed first with the S-box
                // unpacked from the DKE.
                var d = new Gost3411Digest(sbox);
                d.BlockUpdate(data, 0, data.Length);
                byte[] h = new byte[32];
                d.DoFinal(h, 0);
                var s = new Dstu4145Signer();
                s.Init(true, new ParametersWithRandom(kp.Private, Rnd));
                BigInteger[] rs = s.GenerateSignature(h);
                // Pads r and s to half bytes each, reverses each to little-endian, and joins them
                // r first.
                return Rev(BigIntegers.AsUnsignedByteArray(half, rs[0])).Concat(Rev(BigIntegers.AsUnsignedByteArray(half, rs[1]))).ToArray();
            }
        };
    }

    /// <summary>
    /// Signs with the issuer's Key, so passing the same Key as key and by gives a self-signed
    /// certificate. ca adds critical BasicConstraints and keyCertSign plus cRLSign usage; policy
    /// and crl, when not null, add one policy OID and one URI distribution point.
    /// </summary>
    static Certificate Cert(string subject, Key key, string issuer, Key by, bool ca, DateTime notAfter,
        string policy = null, string crl = null)
    {
        var t = new V3TbsCertificateGenerator();
        // A random value below 2^64 plus one, so the serial is never zero.
        t.SetSerialNumber(new DerInteger(new BigInteger(64, Rnd).Add(BigInteger.One)));
        t.SetSignature(by.SigAlg);
        t.SetIssuer(new X509Name("CN=" + issuer));
        t.SetSubject(new X509Name("CN=" + subject));
        t.SetStartDate(new Time(Now.AddDays(-1)));
        t.SetEndDate(new Time(notAfter));
        t.SetSubjectPublicKeyInfo(key.Spki);
        var x = new X509ExtensionsGenerator();
        x.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifier(key.Id));
        x.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifier(by.Id));
        if (ca)
        {
            x.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            x.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
        }
        if (policy != null)
            x.AddExtension(X509Extensions.CertificatePolicies, false, new CertificatePolicies(new PolicyInformation(new DerObjectIdentifier(policy))));
        if (crl != null)
            x.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new[] { new DistributionPoint(
                new DistributionPointName(new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, crl))), null, null) }));
        t.SetExtensions(x.Generate());
        TbsCertificateStructure tbs = t.GenerateTbsCertificate();
        byte[] sig = by.Sign(tbs.GetDerEncoded());
        // For DSTU issuers the raw r and s bytes are wrapped in an OCTET STRING before going into
        // the BIT STRING.
        if (by.Wrap) sig = new DerOctetString(sig).GetEncoded();
        return new Certificate(new X509CertificateStructure(tbs, by.SigAlg, new DerBitString(sig)).GetDerEncoded());
    }

    class Chain
    {
        public Key RootKey, InterKey, EndKey;
        public Certificate Root, Inter, End;
    }

    /// <summary>
    /// Root lasts five years, Inter two and End one. Only End carries the policy OID and the
    /// optional list URI; interCa false leaves Inter without CA extensions for the policy checks.
    /// </summary>
    static Chain MakeChain(Func<Key> mk, string crl = null, bool interCa = true)
    {
        var c = new Chain { RootKey = mk(), InterKey = mk(), EndKey = mk() };
        c.Root = Cert("Root", c.RootKey, "Root", c.RootKey, true, Now.AddYears(5));
        c.Inter = Cert("Inter", c.InterKey, "Root", c.RootKey, interCa, Now.AddYears(2));
        c.End = Cert("End", c.EndKey, "Inter", c.InterKey, false, Now.AddYears(1), "1.2.804.2.1.1.1.2.2", crl);
        return c;
    }

    static CertstoreCms Store(params Certificate[] cs)
    {
        var s = new CertstoreCms(null);
        foreach (var c in cs) s.addCertificate(c.getEncoded());
        return s;
    }

    static int Check(CertificateValidatorCache cache, Certificate c, DateTime at, CertificateValidationPolicy p = null, string policyOid = "any")
    {
        // The assertion ties the two outputs together: the boolean is true exactly when res is
        // VALID.
        bool ok = new V(Algs, cache).validate(c, policyOid, at, p, out int res);
        Assert.Equal(ok, res == V.VALID);
        return res;
    }

    /// <summary>
    /// t is the transport the cache uses to fetch revocation lists; the tests pass null where no
    /// list is fetched over HTTP.
    /// </summary>
    static CertificateConstructedCache Cache(Chain c, UriTransport t = null) => new CertificateConstructedCache(Store(c.Root), Store(c.Inter), t);

    static int FreePort()
    {
        // Port 0 makes the OS pick a free loopback port; the listener is stopped so CaServer can
        // bind that port afterwards.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bv" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The issuer name is fixed to CN=Inter and the list is signed with SHA256WITHRSA, so signer
    /// must hold an RSA key. Each given certificate is listed by its serial, taken as a positive
    /// number, as revoked an hour ago for key compromise.
    /// </summary>
    static byte[] Crl(Key signer, DateTime nextUpdate, params Certificate[] revoked)
    {
        var g = new X509V2CrlGenerator();
        g.SetIssuerDN(new X509Name("CN=Inter"));
        g.SetThisUpdate(Now.AddDays(-1));
        g.SetNextUpdate(nextUpdate);
        foreach (var r in revoked) g.AddCrlEntry(new BigInteger(1, r.getSerialNumber()), Now.AddHours(-1), CrlReason.KeyCompromise);
        return g.Generate(new Asn1SignatureFactory("SHA256WITHRSA", signer.Private)).GetEncoded();
    }

    // Job 1: RSA and DSTU 4145 paths: good passes; untrusted issuer, bad signature, expiry, policy fail.
    [Fact]
    public void PathValidation_GoodChainPasses_FaultsGiveTheirReason()
    {
        foreach (var mk in new Func<Key>[] { Rsa, Dstu })
        {
            var c = MakeChain(mk);
            Assert.Equal(V.VALID, Check(Cache(c), c.End, Now));
            // The trusted store is empty and both CA certificates are only in the second store, so
            // the path reaches Root but no trusted issuer.
            Assert.Equal(V.ERR_NO_TRUSTED_ISSUER, Check(new CertificateConstructedCache(Store(), Store(c.Inter, c.Root), null), c.End, Now));
            byte[] bad = (byte[])c.End.getEncoded().Clone();
            // Five bytes from the end lies inside the signature BIT STRING for both key types, so
            // the certificate still parses but its signature no longer verifies.
            bad[bad.Length - 5] ^= 1;
            Assert.Equal(V.ERR_SIGNATURE, Check(Cache(c), new Certificate(bad), Now));
            // Three years ahead is past End's one-year and Inter's two-year expiry, but inside
            // Root's five.
            Assert.Equal(V.ERR_EXPIRED, Check(Cache(c), c.End, Now.AddYears(3)));
            // End holds only the policy OID that MakeChain sets, so an unrelated OID fails, that
            // OID passes, and the default "any" accepts it.
            Assert.Equal(V.ERR_POLICY_OID, Check(Cache(c), c.End, Now, null, "1.2.3.4"));
            Assert.Equal(V.VALID, Check(Cache(c), c.End, Now, null, "1.2.804.2.1.1.1.2.2"));
        }
        // UkraineStdPolicy: DSTU path with CA issuers passes; non-DSTU key or non-CA issuer fails.
        var d = MakeChain(Dstu);
        Assert.Equal(V.VALID, Check(Cache(d), d.End, Now, new UkraineStdPolicy()));
        var r = MakeChain(Rsa);
        Assert.Equal(V.ERR_POLICY, Check(Cache(r), r.End, Now, new UkraineStdPolicy()));
        // An Inter without CA extensions passes the default CertificateValidationPolicy but fails
        // UkraineStdPolicy.
        var n = MakeChain(Dstu, null, false);
        Assert.Equal(V.VALID, Check(Cache(n), n.End, Now, new CertificateValidationPolicy()));
        Assert.Equal(V.ERR_POLICY, Check(Cache(n), n.End, Now, new UkraineStdPolicy()));
    }

    // Job 1: a certificate revoked in a list that stubs/CaServer serves fails; an unrevoked one passes.
    [Fact]
    public void PathValidation_RevocationListFromCaServer()
    {
        string dir = TempDir();
        int port = FreePort();
        // The same URI goes into the distribution point of End and Good; its last path part
        // matches the file written below.
        string uri = "http://127.0.0.1:" + port + "/crl/inter.crl";
        var c = MakeChain(Rsa, uri);
        var good = Cert("Good", Rsa(), "Inter", c.InterKey, false, Now.AddYears(1), null, uri);
        // Points to a list file name that is never written, so fetching it gives ERR_CRL_MISSING.
        var noList = Cert("NoList", Rsa(), "Inter", c.InterKey, false, Now.AddYears(1), null, uri.Replace("inter", "none"));
        // A list signed by the intermediate key, valid for a week, that revokes only End.
        File.WriteAllBytes(Path.Combine(dir, "inter.crl"), Crl(c.InterKey, Now.AddDays(7), c.End));
        using (var server = new CaServer(port, dir, dir))
        {
            server.Start();
            // Unlike the other tests, this cache gets an HttpTransport because the list has to be
            // fetched from the server.
            var cache = Cache(c, new HttpTransport(null, 0, null, null));
            Assert.Equal(V.ERR_REVOKED, Check(cache, c.End, Now));
            Assert.Equal(V.VALID, Check(cache, good, Now));
            Assert.Equal(V.ERR_CRL_MISSING, Check(cache, noList, Now));
        }
    }

    // Answers getCrl with a given list and status, and logs the calls.
    class FixedCrlCache : CertificateConstructedCache
    {
        public List<string> Log = new List<string>();
        readonly CertRevocationList crl;
        readonly int status;

        /// <summary>
        /// The list is only parsed here, not checked; a null list is kept as null.
        /// </summary>
        public FixedCrlCache(Chain c, byte[] crl, int status) : base(Store(c.Root), Store(c.Inter), null)
        {
            this.crl = crl == null ? null : new CertRevocationList(crl);
            this.status = status;
        }

        /// <summary>
        /// Each call logs "get" and returns the same list and status whatever the uri.
        /// </summary>
        public override CertRevocationList getCrl(string uri, out int cchs)
        {
            Log.Add("get");
            cchs = status;
            return crl;
        }

        /// <summary>
        /// Records the status the validator writes back, such as "set1".
        /// </summary>
        public override void setCrlStatus(string uri, int cchs, DateTime upto) => Log.Add("set" + cchs);
    }

    // CRL status rules: 0 is verified then marked 1; 1 is trusted as is; a stale list is marked 2 and
    // fetched once more; 7 skips the check; a list not signed by the issuer fails.
    [Fact]
    public void PathValidation_CrlStatusRules()
    {
        var c = MakeChain(Rsa, "http://127.0.0.1/crl/x.crl");
        // Signed by the issuing intermediate and valid for seven days from Now.
        byte[] fresh = Crl(c.InterKey, Now.AddDays(7));
        var q = new FixedCrlCache(c, fresh, 0);
        Assert.Equal(V.VALID, Check(q, c.End, Now));
        Assert.Equal(new[] { "get", "set1" }, q.Log);
        // Signed by the root instead of the issuer, yet accepted under status 1, with no status
        // written back.
        q = new FixedCrlCache(c, Crl(c.RootKey, Now.AddDays(7)), 1);
        Assert.Equal(V.VALID, Check(q, c.End, Now));
        Assert.Equal(new[] { "get" }, q.Log);
        q = new FixedCrlCache(c, fresh, 0);
        // Eight days on, the seven-day list is stale; the log shows it verified and marked 1,
        // marked 2, fetched once more and marked 1 again before ERR_CRL_EXPIRED.
        Assert.Equal(V.ERR_CRL_EXPIRED, Check(q, c.End, Now.AddDays(8)));
        Assert.Equal(new[] { "get", "set1", "set2", "get", "set1" }, q.Log);
        // Status 7 with no list at all still validates.
        Assert.Equal(V.VALID, Check(new FixedCrlCache(c, null, 7), c.End, Now));
        // Under status 0 a list signed by the root rather than the issuer fails its signature
        // check.
        Assert.Equal(V.ERR_CRL_SIGNATURE, Check(new FixedCrlCache(c, Crl(c.RootKey, Now.AddDays(7)), 0), c.End, Now));
    }

    // Job 2: CMS SignedData: good verifies; changed content or signature fails; broken structure throws.
    [Fact]
    public void CmsSigned_VerifyGoodChangedAndBroken()
    {
        var k = Rsa();
        // Self-signed, non-CA signer certificate, also carried inside the CMS.
        var crt = Cert("Signer", k, "Signer", k, false, Now.AddYears(1));
        var bcCert = new X509Certificate(X509CertificateStructure.GetInstance(crt.getEncoded()));
        var gen = new CmsSignedDataGenerator();
        gen.AddSigner(k.Private, bcCert, CmsSignedGenerator.DigestSha256);
        gen.AddCertificate(bcCert);
        byte[] content = Encoding.ASCII.GetBytes("the signed content of an EF.SOD");
        // The content is embedded, so its bytes appear verbatim in the encoding and can be found
        // and changed below.
        byte[] cms = gen.Generate(new CmsProcessableByteArray(content), true).GetEncoded("DER");

        bool Verify(byte[] data)
        {
            var s = new CmsSigned(data);
            s.verifyBegin(Algs, null);
            bool ok = s.verifyAll();
            // On success, the signer's certificate must be the exact one added to the CMS.
            if (ok) Assert.Equal(crt.getEncoded(), s.getSigner(0).getCertificate().getEncoded());
            return ok;
        }

        Assert.True(Verify(cms));
        byte[] changed = (byte[])cms.Clone();
        // Flips a bit in the fifth byte of the embedded content, so the signed digest no longer
        // matches.
        changed[changed.AsSpan().IndexOf(content) + 4] ^= 1;
        Assert.False(Verify(changed));
        changed = (byte[])cms.Clone();
        // The last byte belongs to the signature value of the only signer.
        changed[changed.Length - 1] ^= 1;
        Assert.False(Verify(changed));
        // The first 40 bytes only: a cut-off structure must throw DsException rather than return.
        Assert.Throws<DsException>(() => new CmsSigned(cms.Take(40).ToArray()));
        // A SEQUENCE holding only an OID and no content must also throw.
        Assert.Throws<DsException>(() => new CmsSigned(new DerSequence(new DerObjectIdentifier("1.2.840.113549.1.7.1")).GetEncoded()));
    }

    // Job 3: the chain of a key id from stubs/CaServer's CMP service; an unknown key id gives null.
    [Fact]
    public void KeyStoreDAT_ChainByKeyIdFromCaServer()
    {
        string dir = TempDir();
        int port = FreePort();
        var c = MakeChain(Dstu);
        // The three certificates are written into the folder that CaServer serves.
        File.WriteAllBytes(Path.Combine(dir, "root.cer"), c.Root.getEncoded());
        File.WriteAllBytes(Path.Combine(dir, "inter.cer"), c.Inter.getEncoded());
        File.WriteAllBytes(Path.Combine(dir, "end.cer"), c.End.getEncoded());
        using (var server = new CaServer(port, dir, dir))
        {
            server.Start();
            var t = new HttpTransport(null, 0, null, null);
            // Looks up by End's key id; the returned store must hold End and also Inter.
            CertstoreCms store = KeyStoreDAT.getCertificateChainCMP(t, "127.0.0.1:" + port, c.EndKey.Id, false);
            Assert.Equal(c.End.getEncoded(), store.findCertificate(CertificateFinder.FCM_KEYID, c.EndKey.Id));
            Assert.Equal(c.Inter.getEncoded(), store.findCertificate(CertificateFinder.FCM_KEYID, c.InterKey.Id));
            Assert.Null(KeyStoreDAT.getCertificateChainCMP(t, "127.0.0.1:" + port, new byte[] { 1, 2, 3 }, false));
        }
    }

    // SHA-224 and GOST 34.311 (GOST R 34.11-94 test S-box given as DKE) against published vectors;
    // getDigest starts over for the next message.
    [Fact]
    public void Digests_KnownAnswers_AndResetForReuse()
    {
        // Feeds the message in two calls, one byte and then the rest, to exercise incremental
        // update.
        string Hash(MessageDigestAlg d, string m)
        {
            byte[] b = Encoding.ASCII.GetBytes(m);
            d.update(b, 0, 1);
            d.update(b.Skip(1).ToArray());
            return Hex.ToHexString(d.getDigest());
        }

        var sha = Algs.getDigestAlg("2.16.840.1.101.3.4.2.4", null, null);
        Assert.Equal("23097d223405d8228642a477bda255b32aadbce4bda0b3f7e36c9da7", Hash(sha, "abc"));
        // Hashing the same input again gives the same value, so getDigest leaves the object ready
        // for a new message.
        Assert.Equal("23097d223405d8228642a477bda255b32aadbce4bda0b3f7e36c9da7", Hash(sha, "abc"));
        byte[] sbox = Gost28147Engine.GetSBox("D-Test");
        byte[] dke = new byte[64];
        // Packs two S-box entries into each DKE byte, high nibble first, the reverse of the
        // unpacking in Dstu: entries 10 and 3 give 0xA3.
        for (int i = 0; i < 64; i++) dke[i] = (byte)(sbox[2 * i] << 4 | sbox[2 * i + 1]);
        var gost = Algs.getDigestAlg("1.2.804.2.1.1.1.1.2.1", dke, null);
        Assert.Equal("b1c466d37519b82e8319819ff32595e047a28cb6f83eff1c6916a815a637fffa", Hash(gost, "This is message, length=32 bytes"));
        Assert.Equal("ad4434ecb18f2c99b60cbe59ec3d2469582b65273f48de72db2fde16a4889a4d", Hash(gost, "message digest"));
    }

    // A DSTU 4145 signature verifies given raw (r, s little-endian) and wrapped in an OCTET STRING.
    [Fact]
    public void Dstu4145_SignatureRawOrWrapped()
    {
        var k = Dstu();
        var crt = Cert("Signer", k, "Signer", k, false, Now.AddYears(1));
        byte[] data = Encoding.ASCII.GetBytes("record to sign");
        byte[] sig = k.Sign(data);

        bool Verify(byte[] s, byte[] d)
        {
            // A fresh verifier on each call, with the public key taken from crt.
            MessageVerifierAlg v = Algs.getVerifierAlg(null, null, DstuOid, null, crt);
            v.update(d);
            return v.verify(s);
        }

        Assert.True(Verify(sig, data));
        Assert.True(Verify(new DerOctetString(sig).GetEncoded(), data));
        Assert.False(Verify(sig, Encoding.ASCII.GetBytes("record to sigN")));
        // Byte 3 lies inside the little-endian r value, so flipping it breaks the signature.
        sig[3] ^= 1;
        Assert.False(Verify(sig, data));
    }
}
