// Stand-in ID card / passport chip as a program: reads the card from a small text file (key = value, see
// sample-card.txt) and keeps it on pcscd's virtual reader until stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace VirtualIdCard
{
    public static class Program
    {
        public static VirtualCard Load(string path)
        {
            var card = new VirtualCard();
            var addresses = new List<string[]>();
            var family = new List<string[]>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 0) continue;
                string key = line.Substring(0, eq).Trim().ToLowerInvariant(), v = line.Substring(eq + 1).Trim();
                string[] record = v.Split('|').Select(s => s.Trim()).ToArray();
                switch (key)
                {
                    case "kind": card.Passport = v.ToLowerInvariant() == "passport"; break;
                    case "can": card.Can = v; break;
                    case "pace": card.PaceOid = v; break;
                    case "document": card.DocumentNumber = v; break;
                    case "state": card.IssuingState = v; break;
                    case "nationality": card.Nationality = v; break;
                    case "surname": card.Surname = v; break;
                    case "given": card.GivenNames = v; break;
                    case "fullname": card.FullName = v; break;
                    case "othernames": card.OtherNames = v; break;
                    case "personalnumber": card.PersonalNumber = v; break;
                    case "placeofbirth": card.PlaceOfBirth = v; break;
                    case "birth": card.DateOfBirth = v; break;
                    case "sex": card.Sex = v; break;
                    case "expiry": card.DateOfExpiry = v; break;
                    case "authority": card.IssuingAuthority = v; break;
                    case "issued": card.DateOfIssue = v; break;
                    case "address": addresses.Add(record); break;
                    case "family": family.Add(record); break;
                    case "tax": card.TaxNumber = v; break;
                    case "portrait": card.Portrait = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(path), v)); break;
                    case "signature": card.Signature = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(path), v)); break;
                    default: throw new FormatException("unknown key " + key);
                }
            }
            if (addresses.Count > 0) card.Addresses = addresses;
            if (family.Count > 0) card.FamilyStatus = family;
            return card;
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: VirtualIdCard <card file> [vpcd port, default 35963] [--online-signer <folder>]");
                return 2;
            }
            VirtualCard card = Load(args[0]);
            int port = args.Length > 1 && args[1] != "--online-signer" ? int.Parse(args[1]) : 35963;
            int online = Array.IndexOf(args, "--online-signer");
            if (online > 0)
            {
                // a DSTU root (trusted/root.cer) and the signer of the records it issues (ca/signer.cer),
                // for the reader's online look-up through stubs/CaServer
                string dir = args[online + 1];
                foreach (string sub in new[] { "trusted", "ca", "crl", "cache" }) Directory.CreateDirectory(Path.Combine(dir, sub));
                var root = DstuCertificates.Make("Test DSTU root", true);
                var signer = DstuCertificates.Make("Test DSTU online signer", false, root.Key, root.Certificate);
                File.WriteAllBytes(Path.Combine(dir, "trusted", "root.cer"), root.Certificate);
                File.WriteAllBytes(Path.Combine(dir, "ca", "signer.cer"), signer.Certificate);
                card.DstuKey = signer.Key;
                card.DstuCertificate = signer.Certificate;
                Console.WriteLine("Records signed by " + dir + "/ca/signer.cer, issued by " + dir + "/trusted/root.cer");
            }
            card.Insert(port);
            Console.WriteLine((card.Passport ? "Passport" : "ID card") + " inserted at 127.0.0.1:" + port);
            if (!card.Passport) Console.WriteLine("CAN: " + card.Can);
            Console.WriteLine("MRZ: " + card.Mrz);
            Console.WriteLine("Stop with Ctrl+C.");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.WaitOne();
            card.Remove();
            return 0;
        }
    }
}
