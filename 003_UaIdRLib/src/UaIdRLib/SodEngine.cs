namespace UaIdRLib
{
    using System.Windows.Forms;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    using BridaVia;
    using BridaVia.Certificates;
    using BridaVia.SecurityDescriptors;

    using BridaVia.Asn1;
    using BridaVia.Asn1.Encoding;

    using ArLib;
    using ArLib.Forms;
    using ArLib.Ldap;
    using ArLib.X509;
    using ArLib.Encoding;

    using AasLib.HostedService;

    using Org.BouncyCastle.X509.Store;
    using BridaVia.Dap2;
    using BridaVia.IdR;
    using BridaVia.FileFormats.Dpki;
    using BridaVia.Certificates.Trust;
    using BridaVia.FileFormats.C32;

    using AppPcscReaderLib.Passports;
    using AppPcscReaderLib.Passports.Params;

    using UaIdRLib.Forms;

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
    }
}
