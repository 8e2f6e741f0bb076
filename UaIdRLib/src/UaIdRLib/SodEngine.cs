namespace UaIdRLib
{
    using System;
    using System.IO;
    using System.Collections.Generic;

    using BridaVia;
    using BridaVia.Certificates;

    internal partial class SodEngine
    {
        /// <summary>
        /// Certificate store for the international roots, kept apart from the national stores so
        /// each trust source can be chosen on its own.
        /// </summary>
        private CertstoreCms trustedIcao;
        private CertstoreCms trustedUa;
        private CertstoreCms trustedUaRoots;
        /// <summary>
        /// Online settings used when checking a document's signed security data.
        /// </summary>
        private SodParams onlineParams;
        /// <summary>
        /// Key identifier used last, kept between checks.
        /// </summary>
        private byte[] lastKeyID;
        /// <summary>
        /// Encoded certificates that signed the checked data, in the order they were checked.
        /// </summary>
        private List<byte[]> signedByList = new List<byte[]>();

        /// <summary>
        /// DER SET of the test certificates: the test CSCA (ECDSA P-256) and the test DSTU 4145 signer
        /// of the Ukrainian extension files. Their keys live in stubs/VirtualIdCard (TestCa).
        /// </summary>
        private static byte[] set_test = Convert.FromBase64String(
            "MYIDWjCCAZ0wggFFoAMCAQICAQIwDQYLKoYkAgEBAQEDAQEwNzELMAkGA1UEBhMCVUExDTALBgNVBAoMBFRlc3QxGTAXBgNV" +
            "BAMMEFRlc3QgRFNUVSBzaWduZXIwHhcNMjQwMTAxMDAwMDAwWhcNNDkxMjMxMjM1OTU5WjA3MQswCQYDVQQGEwJVQTENMAsG" +
            "A1UECgwEVGVzdDEZMBcGA1UEAwwQVGVzdCBEU1RVIHNpZ25lcjBGMB4GCyqGJAIBAQEBAwEBMA8GDSqGJAIBAQEBAwEBAgYD" +
            "JAAEIVyMmXZGIk5f/bNKuMMlufvdzMI0OFfOUCiIkHmxSieKAaNSMFAwDgYDVR0PAQH/BAQDAgeAMB0GA1UdDgQWBBRMXzuW" +
            "EJOHan4R9cohPEJH6cW3aTAfBgNVHSMEGDAWgBRMXzuWEJOHan4R9cohPEJH6cW3aTANBgsqhiQCAQEBAQMBAQNDAARAnk3k" +
            "16spPZlVOJVGf+qep+3wmEsMWrHDHMS8IKwr9hX8sX7Y73uXXA1dlNpoYrxRJ7O/PbiXihQ5N328T0yBHjCCAbUwggFboAMC" +
            "AQICAQEwCgYIKoZIzj0EAwIwMDELMAkGA1UEBhMCVUExDTALBgNVBAoMBFRlc3QxEjAQBgNVBAMMCVRlc3QgQ1NDQTAeFw0y" +
            "NDAxMDEwMDAwMDBaFw00OTEyMzEyMzU5NTlaMDAxCzAJBgNVBAYTAlVBMQ0wCwYDVQQKDARUZXN0MRIwEAYDVQQDDAlUZXN0" +
            "IENTQ0EwWTATBgcqhkjOPQIBBggqhkjOPQMBBwNCAARZ3Wv1eQh0Frd4i+iE8d/iVQQS3gGEeoYgyjKRqTBvmsk7H/TSnpNv" +
            "xnk7kkPw+qsxPoJ3fGZKdeKlXmMwTOA1o2YwZDASBgNVHRMBAf8ECDAGAQH/AgEAMA4GA1UdDwEB/wQEAwIBBjAdBgNVHQ4E" +
            "FgQU+iN5BO++lqk3n/7IajnGR8aeCOowHwYDVR0jBBgwFoAU+iN5BO++lqk3n/7IajnGR8aeCOowCgYIKoZIzj0EAwIDSAAw" +
            "RQIhANXojOw9sjghO/WuEUiAy6ZvM4FhYl0GLOoKnd+QtViuAiBKGO4SZXORv8Sc/uO9fdUZa2u3EZetcsHgEZkgklQKRA==");
        /// <summary>
        /// Empty DER SET.
        /// </summary>
        private static byte[] set_debug_USS = { 0x31, 0x00 };

        /// <summary>
        /// Certificates found in the trusted folder go to the national roots when their key is a
        /// DSTU 4145 one (OID 1.2.804.*), and to the international roots otherwise.
        /// </summary>
        public SodEngine(SodParams p)
        {
            onlineParams = p;
            trustedIcao = new CertstoreCms(null);
            trustedUa = new CertstoreCms(null);
            trustedUaRoots = new CertstoreCms(null);
            if (p == null || String.IsNullOrEmpty(p.trustedCaFolder) || !Directory.Exists(p.trustedCaFolder))
                return;
            foreach (string f in Directory.GetFiles(p.trustedCaFolder))
            {
                byte[] crt = File.ReadAllBytes(f);
                Certificate c;
                try
                {
                    c = new Certificate(crt);
                }
                catch (CertificateException)
                {
                    continue;
                }
                if (c.getPublicKeyAlgOid().StartsWith("1.2.804."))
                    trustedUaRoots.addCertificate(crt);
                else
                    trustedIcao.addCertificate(crt);
            }
        }
    }
}
