/*
 * Drives IdCardReader against a VirtualCard placed on a reader and checks what it reads and how it
 * fails. Read inserts the card, connects, collects data with the given collect and validation
 * modes and the card's CAN, or its MRZ for a passport, then removes the card even on failure.
 * Fails expects IdCardReaderException and returns the reader's last error code with the message.
 * The tests cover PACE and BAC reads, debug-file replay, wrong passwords, each validation level,
 * spoiled cards, an online signer lookup through CaServer and the PasID XML output.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using UaIdRLib;
using VirtualIdCard;
using Xunit;

// The stand-in chip on pcscd's virtual reader (vsmartcard-vpcd), read through IdCardReader.
[Collection("Card")]
public class CardTests
{
    /// <summary>
    /// Lets the reader accept test certificates; without it the ICAO check on these cards fails, as
    /// BasicValidationTrustsTestCscaOnlyWhenAllowed shows.
    /// </summary>
    static readonly Action<IdCardReader> TestCerts = r => r.setTestCertsAllowed(true);

    // Puts the card on the reader, reads it with its CAN (ID card) or MRZ (passport) unless told, takes it off.
    static IdCardReader Read(VirtualCard card, int vm, Action<IdCardReader> setup = null, string password = null,
        int cm = IdCardReader.CM_PHOTOSIG)
    {
        var r = new IdCardReader();
        // Setup runs before the card is inserted, so trust and online settings are in place when
        // collectData runs.
        setup?.Invoke(r);
        card.Insert();
        try
        {
            Assert.True(r.connect(), "connect: " + r.getLastErrorCode());
            r.collectData(cm, vm, password ?? (card.Passport ? card.Mrz : card.Can));
        }
        finally
        {
            // Removing in finally keeps a failed read from leaving the card on the reader for the
            // next test.
            card.Remove();
        }
        return r;
    }

    static (int Code, string Message) Fails(VirtualCard card, int vm, Action<IdCardReader> setup = null, string password = null)
    {
        IdCardReader r = null;
        // The wrapper captures the reader inside Read, because the exception escapes Read before
        // it returns and the error code has to be read from that reader.
        var e = Assert.Throws<IdCardReaderException>(() => Read(card, vm, x => { r = x; setup?.Invoke(x); }, password));
        return (r.getLastErrorCode(), e.Message);
    }

    /// <summary>
    /// Hex of a certificate's subject key identifier, used to find that key id in error messages.
    /// </summary>
    static string KeyId(byte[] cert) => Convert.ToHexString(Asn1OctetString.GetInstance(new X509CertificateParser()
        .ReadCertificate(cert).GetExtensionValue(X509Extensions.SubjectKeyIdentifier).GetOctets()).GetOctets());

    /// <summary>
    /// With no parent a new temp folder; otherwise a uniquely named subfolder of parent.
    /// </summary>
    static string Folder(string parent = null) =>
        parent == null ? Directory.CreateTempSubdirectory("card").FullName : Directory.CreateDirectory(Path.Combine(parent, Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void PaceWithCanGivesEveryGetter()
    {
        // One family status record with two entries, so the single-value getters below can be
        // checked against the last entry.
        var c = new VirtualCard { Can = "654321", FamilyStatus = new() { new[] { "ОДРУЖЕНИЙ;20150620", "НЕ ОДРУЖЕНИЙ;20080215" } } };
        var r = Read(c, IdCardReader.VM_MANUAL);
        Assert.Equal(new[] { "SHEVCHENKO", "TARAS", "ШЕВЧЕНКО ТАРАС ГРИГОРОВИЧ, SHEVCHENKO  TARAS", "ГРИГОРОВИЧ" },
            new[] { r.getSurname(), r.getGivenName(), r.getFullName(), r.getOtherNames() });
        Assert.Equal(new[] { "19900215", "20200101", "20300101" }, new[] { r.getDateOfBirth(), r.getIssuingDate(), r.getDateExpiry() });
        Assert.Equal(new[] { "М. КИЇВ/UKR", "UKR", "19900215-01234", "M", "UKR", "8031" }, new[] { r.getPlaceOfBirth(),
            r.getNationality(), r.getPersonalNumber(), r.getSex(), r.getIssuingState(), r.getIssuingAuthority() });
        Assert.Equal(c.Mrz, r.getMRZ());
        Assert.StartsWith("IDUKR0001234565", r.getMRZ());
        Assert.Equal(c.Portrait, r.getPortrait());
        Assert.Equal(c.Signature, r.getSignatureOrMark());
        Assert.Equal(c.Addresses[0], r.getUaRegistrationAddressList());
        // The single address and its registration date come from the record's entry split at the
        // semicolon.
        Assert.Equal(new[] { "М. КИЇВ, ВУЛ. ХРЕЩАТИК, БУД. 1", "20200115" }, new[] { r.getUaRegistrationAddress(), r.getUaRegistrationAddressRDate() });
        Assert.Equal(c.FamilyStatus[0], r.getUaFamilyStatusList());
        // The single family status is the last entry of the record.
        Assert.Equal(new[] { "НЕ ОДРУЖЕНИЙ", "20080215" }, new[] { r.getUaFamilyStatus(), r.getUaFamilyStatusRDate() });
        Assert.Equal("3287612345", r.getUaINN());
    }

    [Fact]
    public void BacWithMrzReadsPassport()
    {
        var c = new VirtualCard { Passport = true, DocumentNumber = "FE1234567", Surname = "KOVALENKO", GivenNames = "OLENA MARIIA",
            Sex = "F", DateOfBirth = "19851231", DateOfExpiry = "20321130", DateOfIssue = "20221130" };
        // Passes the MRZ as two 44-character lines joined by a newline, which must be accepted as
        // well.
        var r = Read(c, IdCardReader.VM_MANUAL, password: c.Mrz.Substring(0, 44) + "\n" + c.Mrz.Substring(44));
        Assert.Equal(c.Mrz, r.getMRZ());
        Assert.StartsWith("P<UKRKOVALENKO<<OLENA<MARIIA<", r.getMRZ());
        Assert.Equal(new[] { "KOVALENKO", "OLENA MARIIA", "F", "UKR", "UKR", "20321130" },
            new[] { r.getSurname(), r.getGivenName(), r.getSex(), r.getNationality(), r.getIssuingState(), r.getDateExpiry() });
        Assert.Equal(c.Portrait, r.getPortrait());
    }

    [Fact]
    public void DebugFilesReplayWithoutCard()
    {
        string cwd = Directory.GetCurrentDirectory();
        // CM_DEBUG writes the DG files into the current directory and the replay reads them from
        // there, so an empty temp folder is used and the old directory restored.
        Directory.SetCurrentDirectory(Folder());
        try
        {
            var live = Read(new VirtualCard(), IdCardReader.VM_MANUAL, cm: IdCardReader.CM_EXTENDED | IdCardReader.CM_DEBUG);
            Assert.All(new[] { "DG01.ber", "DG0b.ber", "DG0f.ber", "DG1d.ber", "DG20.ber", "DG22.ber" }, f => Assert.True(File.Exists(f), f));
            var r = new IdCardReader();
            // No card and an empty password: the reader rebuilds the same data from the saved
            // files.
            r.collectData(IdCardReader.CM_DEBUG, IdCardReader.VM_MANUAL, "");
            Assert.Equal(live.getMRZ(), r.getMRZ());
            Assert.Equal(live.getFullName(), r.getFullName());
            Assert.Equal(live.getPortrait(), r.getPortrait());
            Assert.Equal(live.getUaRegistrationAddress(), r.getUaRegistrationAddress());
            Assert.Equal("3287612345", r.getUaINN());
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
        }
    }

    [Fact]
    public void WrongCanOrMrzIsNamed()
    {
        Assert.Equal(IdCardReader.ER_INCORRECT_CAN, Fails(new VirtualCard(), IdCardReader.VM_MANUAL, password: "111111").Code);
        var p = new VirtualCard { Passport = true };
        // Replaces seven characters at offset 57 with another birth date and its check digit, so
        // the MRZ is well formed but does not open the chip.
        string wrongBirth = p.Mrz.Substring(0, 57) + "8001011" + p.Mrz.Substring(64);
        Assert.Equal(IdCardReader.ER_INCORRECT_MRZ, Fails(p, IdCardReader.VM_MANUAL, password: wrongBirth).Code);
    }

    [Fact]
    public void AddressFileWithTwoRecordsGivesTheLast()
    {
        var c = new VirtualCard();
        // A second address record; the reader must return this last record, not the first.
        c.Addresses.Add(new[] { "М. ЛЬВІВ, ПЛ. РИНОК, БУД. 1;20230301" });
        var r = Read(c, IdCardReader.VM_MANUAL);
        Assert.Equal(new[] { "М. ЛЬВІВ, ПЛ. РИНОК, БУД. 1;20230301" }, r.getUaRegistrationAddressList());
        Assert.Equal("20230301", r.getUaRegistrationAddressRDate());
    }

    [Fact]
    public void BasicValidationTrustsTestCscaOnlyWhenAllowed()
    {
        var c = new VirtualCard { PaceOid = "0.4.0.127.0.7.2.2.4.2.4" };
        var s = Read(c, IdCardReader.VM_BASIC, TestCerts).getSignedByCertificates();
        Assert.Equal(new[] { c.DocumentSignerCertificate }, s);
        // Without test certificates the same card fails ICAO validation, and the message names the
        // test CSCA's key id.
        var (code, message) = Fails(c, IdCardReader.VM_BASIC);
        Assert.Equal(IdCardReader.ER_VALIDATION_ICAO, code);
        Assert.Contains(KeyId(TestCa.CscaCertificate), message);
    }

    [Fact]
    public void ChipAuthenticationUsesDg15Key()
    {
        // Without the DSTU records only the document signer appears.
        Assert.Single(Read(new VirtualCard(), IdCardReader.VM_FULLwoUA, TestCerts).getSignedByCertificates());
    }

    [Fact]
    public void FullValidationChecksDstuRecords()
    {
        var c = new VirtualCard();
        var s = Read(c, IdCardReader.VM_FULL, TestCerts).getSignedByCertificates();
        // The document signer comes first, then one DSTU signer entry for each of three checked
        // records.
        Assert.Equal(new[] { c.DocumentSignerCertificate, TestCa.DstuSignerCertificate, TestCa.DstuSignerCertificate,
            TestCa.DstuSignerCertificate }, s);

        var (key, cert) = DstuCertificates.Make("Other DSTU signer", false);
        var other = new VirtualCard { DstuKey = key, DstuCertificate = cert };
        var (code, message) = Fails(other, IdCardReader.VM_FULL, TestCerts);
        Assert.Equal(IdCardReader.ER_VALIDATION_UA, code);
        Assert.Contains(KeyId(cert), message);
        // Adding the other signer's certificate to the trusted list makes the read pass, with it
        // in the fourth place.
        s = Read(other, IdCardReader.VM_FULL, r => { r.setTestCertsAllowed(true); r.addToTrustedList(new[] { cert }); }).getSignedByCertificates();
        Assert.Equal(cert, s[3]);
    }

    [Theory]
    [InlineData(11, false, IdCardReader.VM_BASIC, IdCardReader.ER_VALIDATION_DATA)] // changed data group
    [InlineData(0, true, IdCardReader.VM_FULLwoUA, IdCardReader.ER_VALIDATION_CLONE)] // chip key not the DG15 one
    [InlineData(33, false, IdCardReader.VM_FULL, IdCardReader.ER_VALIDATION_UA)] // changed family status record
    public void SpoiledCardFailsValidation(int spoilFile, bool wrongAaKey, int vm, int expected)
    {
        Assert.Equal(expected, Fails(new VirtualCard { SpoilFile = spoilFile, WrongAaKey = wrongAaKey }, vm, TestCerts).Code);
    }

    [Fact]
    public void OnlineSignerIsLookedUpCheckedAndCached()
    {
        // The trusted, cache and CA folders are separate subfolders of one temp folder.
        string root = Folder(), trusted = Folder(root), cache = Folder(root), ca = Folder(root);
        var (rootKey, rootCert) = DstuCertificates.Make("Test DSTU root", true);
        var (key, cert) = DstuCertificates.Make("Test DSTU online signer", false, rootKey, rootCert);
        var (strayRootKey, strayRootCert) = DstuCertificates.Make("Stray DSTU root", true);
        var (strayKey, strayCert) = DstuCertificates.Make("Stray DSTU signer", false, strayRootKey, strayRootCert);
        File.WriteAllBytes(Path.Combine(trusted, "root.cer"), rootCert);
        File.WriteAllBytes(Path.Combine(ca, "signer.cer"), cert);
        File.WriteAllBytes(Path.Combine(ca, "stray.cer"), strayCert);
        // Picks a free loopback port the same way FreePort does in the other test file.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Action<IdCardReader> online = r => { r.setTestCertsAllowed(true); r.setOnlineSources(trusted, cache, "127.0.0.1:" + port, null, 0, null, null); };
        var card = new VirtualCard { DstuKey = key, DstuCertificate = cert };
        using (var server = new CaServer(port, ca, ca))
        {
            server.Start();
            // The card's DSTU signer is fetched from CaServer and accepted because it chains to
            // the root in the trusted folder.
            Assert.Equal(cert, Read(card, IdCardReader.VM_FULL, online).getSignedByCertificates()[1]);
            // After the lookup exactly one file is in the cache folder and it holds the fetched
            // certificate.
            Assert.Equal(cert, File.ReadAllBytes(Assert.Single(Directory.GetFiles(cache))));
            Assert.Equal(IdCardReader.ER_VALIDATION_UA,
                Fails(new VirtualCard { DstuKey = strayKey, DstuCertificate = strayCert }, IdCardReader.VM_FULL, online).Code);
        }
        // The server is gone here, yet the read still passes, so the signer now comes from the
        // cache folder.
        Assert.Equal(cert, Read(card, IdCardReader.VM_FULL, online).getSignedByCertificates()[1]);
    }

    [Fact]
    public void PasIdXmlOutputOfValidatedRead()
    {
        var c = new VirtualCard { FamilyStatus = new() { new[] { "ОДРУЖЕНИЙ;20150620", "НЕ ОДРУЖЕНИЙ;20080215" } },
            Addresses = new() { new[] { "М. ЛЬВІВ, ПЛ. РИНОК, БУД. 1;20230301", "М. КИЇВ, ВУЛ. ХРЕЩАТИК, БУД. 1;20200115" } } };
        var sw = new StringWriter();
        // OutData is built from a fully validated read and serialised to XML.
        new XmlSerializer(typeof(PasID.OutData)).Serialize(sw, new PasID.OutData(Read(c, IdCardReader.VM_FULL, TestCerts)));
        string x = sw.ToString();
        // Dates come out as dd-MM-yyyy and sex as a Ukrainian letter; unlike getUaFamilyStatus,
        // marital status and address take the first entry of their record, with its date appended.
        Assert.All(new[] { "<Error>0</Error>", "<Surname>ШЕВЧЕНКО</Surname>", "<Name>ТАРАС ГРИГОРОВИЧ</Name>",
            "<DateOfBirth>15-02-1990</DateOfBirth>", "<Sex>Ч</Sex>", "<DocumentNo>000123456</DocumentNo>",
            "<DateOfExpiry>01-01-2030</DateOfExpiry>", "<MaritalStatus>ОДРУЖЕНИЙ. Дата внесення змін: 20-06-2015</MaritalStatus>",
            "<RegistrationAddress>М. ЛЬВІВ, ПЛ. РИНОК, БУД. 1. Дата внесення змін: 01-03-2023</RegistrationAddress>" },
            e => Assert.Contains(e, x));
    }
}
