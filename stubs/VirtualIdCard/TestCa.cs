// Stand-in for the issuing authority's keys: the test keys of the stand-in chip. The certificates are
// the ones UaIdRLib's SodEngine.set_test trusts (AllowTestCertificates); the cards are signed with these keys.
using System;
using Org.BouncyCastle.Math;

namespace VirtualIdCard
{
    public static class TestCa
    {
        // Test CSCA: ECDSA P-256 (named curve), self-signed CA, valid 2024-2049.
        public static readonly byte[] CscaCertificate = Convert.FromBase64String(
            "MIIBtTCCAVugAwIBAgIBATAKBggqhkjOPQQDAjAwMQswCQYDVQQGEwJVQTENMAsGA1UECgwEVGVzdDESMBAGA1UEAwwJVGVzdCBDU0NBMB4XDTI0MDEwMTAwMDAwMFoXDTQ5MTIzMTIzNTk1OVowMDELMAkGA1UEBhMCVUExDTALBgNVBAoMBFRlc3QxEjAQBgNVBAMMCVRlc3QgQ1NDQTBZMBMGByqGSM49AgEGCCqGSM49AwEHA0IABFnda/V5CHQWt3iL6ITx3+JVBBLeAYR6hiDKMpGpMG+ayTsf9NKek2/GeTuSQ/D6qzE+gnd8Zkp14qVeYzBM4DWjZjBkMBIGA1UdEwEB/wQIMAYBAf8CAQAwDgYDVR0PAQH/BAQDAgEGMB0GA1UdDgQWBBT6I3kE776WqTef/shqOcZHxp4I6jAfBgNVHSMEGDAWgBT6I3kE776WqTef/shqOcZHxp4I6jAKBggqhkjOPQQDAgNIADBFAiEA1eiM7D2yOCE79a4RSIDLpm8zgWFiXQYs6gqd35C1WK4CIEoY7hJlc5G/xJz+47191Rlra7cRl61yweARmSCSVApE");

        // Test DSTU 4145 signer of the Ukrainian extension files: curve 1.2.804.2.1.1.1.1.3.1.1.2.6,
        // self-signed, subject key id 4C5F3B961093876A7E11F5CA213C4247E9C5B769.
        public static readonly byte[] DstuSignerCertificate = Convert.FromBase64String(
            "MIIBnTCCAUWgAwIBAgIBAjANBgsqhiQCAQEBAQMBATA3MQswCQYDVQQGEwJVQTENMAsGA1UECgwEVGVzdDEZMBcGA1UEAwwQVGVzdCBEU1RVIHNpZ25lcjAeFw0yNDAxMDEwMDAwMDBaFw00OTEyMzEyMzU5NTlaMDcxCzAJBgNVBAYTAlVBMQ0wCwYDVQQKDARUZXN0MRkwFwYDVQQDDBBUZXN0IERTVFUgc2lnbmVyMEYwHgYLKoYkAgEBAQEDAQEwDwYNKoYkAgEBAQEDAQECBgMkAAQhXIyZdkYiTl/9s0q4wyW5+93MwjQ4V85QKIiQebFKJ4oBo1IwUDAOBgNVHQ8BAf8EBAMCB4AwHQYDVR0OBBYEFExfO5YQk4dqfhH1yiE8QkfpxbdpMB8GA1UdIwQYMBaAFExfO5YQk4dqfhH1yiE8QkfpxbdpMA0GCyqGJAIBAQEBAwEBA0MABECeTeTXqyk9mVU4lUZ/6p6n7fCYSwxascMcxLwgrCv2Ffyxftjve5dcDV2U2mhivFEns789uJeKFDk3fbxPTIEe");

        // P-256 private key d of the CSCA.
        public static readonly BigInteger CscaPrivateKey = new BigInteger(
            "514569a43ca8cd251e647f82f4587850adfe927d1b5a685118e5d36f2b14da72", 16);

        // DSTU 4145 private key d on curve 1.2.804.2.1.1.1.1.3.1.1.2.6 (public key Q = -dP).
        public static readonly BigInteger DstuSignerPrivateKey = new BigInteger(
            "48a3240d68af7dda23a3f7b848d5a39ec323529b1b06eca5f9d01f7075c04448", 16);
    }
}
