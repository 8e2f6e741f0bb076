/*
 * Holds CA list, folder paths and proxy connection settings as public fields with no logic.
 */
namespace UaIdRLib
{
  class SodParams
  {
    public string caList;
    public string trustedCaFolder;
    public string signerCacheFolder;
    public string proxyAddress;
    public int proxyPort;
    public string proxyUser;
    public string proxyPassword;

    public SodParams()
    {
    }
  }
}
