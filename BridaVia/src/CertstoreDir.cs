namespace BridaVia.Certificates {
    using System.IO;

    /// <summary>
    /// The DER certificate files of a folder, read at each search; files that are not
    /// certificates are passed over.
    /// </summary>
    public class CertstoreDir : CertificateFinder {
        private string folder;

        public CertstoreDir(string folder) {
            this.folder = folder;
        }

        public override byte[] findCertificate(int fcmMode, byte[] data) {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) {
                return null;
            }
            foreach (string file in Directory.GetFiles(folder)) {
                Certificate c;
                try {
                    c = new Certificate(File.ReadAllBytes(file));
                }
                catch (CertificateException) {
                    continue;
                }
                catch (IOException) {
                    continue;
                }
                if (CertstoreCms.matches(c, fcmMode, data)) {
                    return c.getEncoded();
                }
            }
            return null;
        }
    }
}
