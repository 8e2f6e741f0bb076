/*
 * Reads a certificate file and, if a fifth argument is given, splits it into proxy host and port.
 * It builds a folder-and-HTTP cache from the folders and checks the certificate's path at the
 * current UTC time. It prints the verdict with the name of the reason code. Exit code 0 means
 * valid, 1 not valid, and 2 bad arguments or an unreadable certificate.
 */
using System;
using System.IO;
using System.Reflection;
using BridaVia;
using BridaVia.Algorithms;
using BridaVia.Certificates;

namespace CheckCertificate
{
    /// <summary>
    /// Validates a certificate now: its path to a trusted folder through a folder of intermediate
    /// certificates, revocation lists fetched over HTTP and kept in a storage folder.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4 || args.Length > 5)
            {
                Console.Error.WriteLine("usage: CheckCertificate <certificate file> <trusted folder> <intermediate folder> <CRL storage folder> [proxy[:port]]");
                return 2;
            }
            string proxy = null;
            int proxyPort = 8080;
            if (args.Length == 5)
            {
                proxy = args[4];
                int colon = proxy.LastIndexOf(':');
                // Only a colon after the first character splits off a port: "proxy:3128" gives
                // host proxy and port 3128, while a host with no colon keeps port 8080; a port
                // that is not a number makes int.Parse throw.
                if (colon > 0)
                {
                    proxyPort = int.Parse(proxy.Substring(colon + 1));
                    proxy = proxy.Substring(0, colon);
                }
            }

            Certificate cert;
            try
            {
                cert = new Certificate(File.ReadAllBytes(args[0]));
            }
            catch (Exception e) when (e is IOException || e is DsException)
            {
                Console.Error.WriteLine("cannot read the certificate: " + e.Message);
                return 2;
            }
            // Creates the storage folder when it is missing; an existing folder is left as it is.
            Directory.CreateDirectory(args[3]);

            CertificateValidatorCache cache = new CertificateDirHttpMemoryCache(args[1], args[2],
                proxy, proxyPort, null, null, 8, args[3]);
            CertificatePathValidator validator = new CertificatePathValidator(new InternationalAlgFactory(), cache);
            int result;
            bool valid = validator.validate(cert, DateTime.UtcNow, null, out result);

            Console.WriteLine((valid ? "valid" : "NOT valid") + ", reason code " + result + " (" + reasonName(result) + ")");
            return valid ? 0 : 1;
        }

        // the name of the validator's constant with that value
        private static string reasonName(int result)
        {
            // Looks through the public static int constants of the validator; if two share the
            // value, whichever GetFields returns first gives the name.
            foreach (FieldInfo f in typeof(CertificatePathValidator).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (f.IsLiteral && f.FieldType == typeof(int) && (int)f.GetValue(null) == result)
                    return f.Name;
            }
            return "?";
        }
    }
}
