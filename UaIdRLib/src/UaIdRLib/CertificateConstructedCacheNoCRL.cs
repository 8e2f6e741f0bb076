/*
 * Certificate cache that keeps the base class behaviour but never fetches revocation lists.
 */
using BridaVia;
using BridaVia.Certificates;
using BridaVia.Transport;

namespace UaIdRLib
{
  public class CertificateConstructedCacheNoCRL : CertificateConstructedCache
  {
    public CertificateConstructedCacheNoCRL(CertificateFinder trustStore,
      CertificateFinder generalStore, UriTransport transport)
      : base(trustStore, generalStore, transport)
    {
    }

    /// <summary>
    /// Ignores the URI, sets the out value to a fixed 7 and returns null.
    /// </summary>
    public override CertRevocationList getCrl(string uri, out int cchs)
    {
      cchs = 7;
      return null;
    }
  }
}
