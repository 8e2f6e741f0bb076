// The UaIdRLib example: connects to the card, collects its data with IdCardReader.collectData, prints every
// getter and writes the portrait and signature images. See README.md.
using System;
using System.IO;
using Org.BouncyCastle.X509;
using UaIdRLib;

/// <summary>
/// Parses the card password, the optional modes and the flags, then reads the card through
/// IdCardReader and prints each field. It then writes the images and lists the signers.
/// </summary>
static class Program
{
    /// <summary>
    /// Matches s against the names without regard to case and returns that value. Any other text is
    /// read as hexadecimal, so "1F" gives 31; text that is not hex throws FormatException, which is
    /// outside the try and ends the program.
    /// </summary>
    static int Mode(string s, params (string name, int value)[] names)
    {
        foreach (var n in names)
        {
            if (string.Equals(s, n.name, StringComparison.OrdinalIgnoreCase)) return n.value;
        }
        return Convert.ToInt32(s, 16);
    }

    /// <summary>
    /// Pads the label to 26 characters so the values line up; a null value prints as "(none)".
    /// </summary>
    static void Show(string name, string value) => Console.WriteLine(name.PadRight(26) + (value ?? "(none)"));

    /// <summary>
    /// Joins a list with " | "; a null list prints as "(none)".
    /// </summary>
    static void Show(string name, string[] list) => Show(name, list == null ? null : string.Join(" | ", list));

    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: ReadIdCard <CAN | MRZ | -> [collect mode] [validation mode] [--test-certs]");
            Console.Error.WriteLine("         [--online <trusted folder> <cache folder> <host:port;...>]");
            Console.Error.WriteLine("  collect mode: basic photo signature photosig (default) extended extended-debug debug, or hex");
            Console.Error.WriteLine("  validation mode: manual (default) basic fullwoua full, or hex");
            return 2;
        }
        // A lone - stands for an empty password.
        string password = args[0] == "-" ? "" : args[0];
        int cm = IdCardReader.CM_PHOTOSIG, vm = IdCardReader.VM_MANUAL, pos = 0;
        var reader = new IdCardReader();
        for (int i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--test-certs": reader.setTestCertsAllowed(true); break;
                // --online takes the next three arguments as trusted folder, cache folder and host
                // list, and skips past them.
                case "--online": reader.setOnlineSources(args[i + 1], args[i + 2], args[i + 3], null, 0, null, null); i += 3; break;
                default:
                    // The first other argument is the collect mode; every later one sets the
                    // validation mode, so the last one wins.
                    if (pos++ == 0)
                        cm = Mode(args[i], ("basic", IdCardReader.CM_BASIC), ("photo", IdCardReader.CM_PHOTO),
                            ("signature", IdCardReader.CM_SIGNATURE), ("photosig", IdCardReader.CM_PHOTOSIG),
                            ("extended", IdCardReader.CM_EXTENDED), ("extended-debug", IdCardReader.CM_EXTENDED | IdCardReader.CM_DEBUG),
                            ("debug", IdCardReader.CM_DEBUG));
                    else
                        vm = Mode(args[i], ("manual", IdCardReader.VM_MANUAL), ("basic", IdCardReader.VM_BASIC),
                            ("fullwoua", IdCardReader.VM_FULLwoUA), ("full", IdCardReader.VM_FULL));
                    break;
            }
        }

        try
        {
            // the debug mode reads the DGxx.ber files of the working folder instead of a card
            if (cm != IdCardReader.CM_DEBUG && !reader.connect())
            {
                Console.WriteLine("Error " + reader.getLastErrorCode() + ": no card to read");
                return 1;
            }
            // collectData gets the collect mode, the validation mode and the password; any
            // exception here is reported with the reader's last error code and exit code 1.
            reader.collectData(cm, vm, password);
        }
        catch (Exception e)
        {
            Console.WriteLine("Error " + reader.getLastErrorCode() + ": " + e.Message);
            return 1;
        }

        Show("Surname", reader.getSurname());
        Show("Given name", reader.getGivenName());
        Show("Full name", reader.getFullName());
        Show("Other names", reader.getOtherNames());
        Show("Date of birth", reader.getDateOfBirth());
        Show("Place of birth", reader.getPlaceOfBirth());
        Show("Nationality", reader.getNationality());
        Show("Personal number", reader.getPersonalNumber());
        Show("Sex", reader.getSex());
        Show("Issuing state", reader.getIssuingState());
        Show("Issuing authority", reader.getIssuingAuthority());
        Show("Date of issue", reader.getIssuingDate());
        Show("Date of expiry", reader.getDateExpiry());
        Show("MRZ", reader.getMRZ());
        Show("Registration address", reader.getUaRegistrationAddress());
        Show("  registered on", reader.getUaRegistrationAddressRDate());
        Show("  list", reader.getUaRegistrationAddressList());
        Show("Family status", reader.getUaFamilyStatus());
        Show("  registered on", reader.getUaFamilyStatusRDate());
        Show("  list", reader.getUaFamilyStatusList());
        Show("Tax number", reader.getUaINN());
        // Each image the card gave is written into the working folder, replacing a file of that
        // name; a missing image is skipped without a line.
        foreach (var (name, data) in new[] { ("portrait.jpg", reader.getPortrait()), ("signature.jpg", reader.getSignatureOrMark()) })
        {
            if (data == null) continue;
            File.WriteAllBytes(name, data);
            Show(name == "portrait.jpg" ? "Portrait" : "Signature image", name + " (" + data.Length + " bytes)");
        }
        // Each entry is parsed as an X.509 certificate to print its subject name; a null array
        // prints nothing.
        byte[][] signers = reader.getSignedByCertificates();
        if (signers != null)
        {
            foreach (byte[] c in signers)
                Show("Signed by", new X509CertificateParser().ReadCertificate(c).SubjectDN.ToString());
        }
        return 0;
    }
}
