/*
 * Keeps a bounded, least-recently-used list of revocation lists in front of the base cache's
 * fetch, and can mirror each slot to a pair of files in a directory. The constructor refills the
 * list from those files. getCrl serves a cached entry while its status is 0 or 1; otherwise it
 * fetches through the base, stores the result in a free or evicted slot and writes that slot to
 * disk. setCrlStatus passes the status to the base and copies it onto the cached entry.
 */
namespace BridaVia.Certificates {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    public class CertificateConstructedMemoryCache : CertificateConstructedCache {
        /// <summary>
        /// getCrl reports status through cchs, and only status 0 or 1 lets an entry be served from
        /// the cache. lru is the nextLRU stamp of the entry's last use, and upTo is recorded from
        /// setCrlStatus.
        /// </summary>
        private class CrlCacheRecord {
            public string uri;
            public CertRevocationList crl;
            public DateTime upTo;
            public int status;
            public int lru;
        }

        private List<CrlCacheRecord> crls = new List<CrlCacheRecord>();
        private object cacheMutex = new object();

        /// <summary>
        /// Directory that holds the slot files. It stays null when no directory is given, which
        /// turns off saving in getCrl.
        /// </summary>
        private string permanentStorage;
        private int maxSlots;
        /// <summary>
        /// Use counter stamped onto entries; the entry with the smallest stamp is the one evicted.
        /// </summary>
        private int nextLRU;

        public CertificateConstructedMemoryCache(
                    CertificateFinder trustedStore,
                    CertificateFinder generalStore,
                    Transport.UriTransport transport,
                    int maxSlots,
                    string permanentStorage) : base(trustedStore, generalStore, transport) {

            // Values below 2 fall back to 8 slots, so 0 or 1 gives 8.
            if (maxSlots < 2) {
                maxSlots = 8;
            }
            this.maxSlots = maxSlots;
            nextLRU = 0;
            if (permanentStorage != null && permanentStorage.Length > 0) {
                this.permanentStorage = permanentStorage;
                // Loading stops at the first slot whose files cannot be read. A slot whose bytes
                // fail to parse as a CRL is skipped, and the next slot is still tried. Loaded
                // entries keep lru 0, so they are evicted before anything used since.
                for (int i = 0; i < maxSlots; i++) {
                    string uri;
                    byte[] encodedcrl;
                    if (!loadPermanentStorage(i, out uri, out encodedcrl)) {
                        break;
                    }
                    try {
                        CrlCacheRecord cr = new CrlCacheRecord();
                        cr.uri = uri;
                        cr.crl = new CertRevocationList(encodedcrl);
                        cr.status = 0;
                        crls.Add(cr);
                    }
                    catch (CertificateException) {
                    }
                }
            }
        }

        /// <summary>
        /// Linear search by exact uri string, returning -1 when the uri is absent; callers hold
        /// cacheMutex.
        /// </summary>
        private int getIndex(string uri) {
            for (int i = 0; i < crls.Count; i++) {
                if (crls[i].uri.Equals(uri)) {
                    return i;
                }
            }
            return -1;
        }

        public override CertRevocationList getCrl(string uri,
                                    out int cchs) {

            nextLRU++;
            // Before the counter can overflow, it restarts at 8 and each stamp is shifted right by
            // 28 bits. A stamp of 2147483632 becomes 7, so every old stamp stays below the new
            // ones and the older use order is roughly kept.
            if (nextLRU > 2147483632) {
                nextLRU = 8;
                for (int i = 0; i < crls.Count; i++) {
                    crls[i].lru = crls[i].lru >> 28;
                }
            }

            lock (cacheMutex) {
                int crlIdx = getIndex(uri);
                if (crlIdx >= 0) {
                    // Any status other than 0 or 1 forces a refetch, even when the uri is already
                    // cached.
                    if (crls[crlIdx].status == 1
                        || crls[crlIdx].status == 0) {
                        crls[crlIdx].lru = nextLRU;
                        cchs = crls[crlIdx].status;
                        return crls[crlIdx].crl;
                    }
                }
                // A null fetch leaves the cache unchanged, including any old entry for this uri.
                CertRevocationList newcrl = base.getCrl(uri, out cchs);
                if (newcrl == null) {
                    return null;
                }
                CrlCacheRecord crlrec = new CrlCacheRecord();
                crlrec.uri = uri;
                crlrec.crl = newcrl;
                crlrec.status = 0;
                crlrec.upTo = DateTime.MinValue;
                crlrec.lru = nextLRU;
                if (crlIdx >= 0) {
                    crls[crlIdx] = crlrec;
                }
                else if (crls.Count < maxSlots) {
                    crlIdx = crls.Count;
                    crls.Add(crlrec);
                }
                else {
                    // When the list is full, the entry with the smallest lru stamp is replaced,
                    // and a tie keeps the earliest index.
                    crlIdx = 0;
                    for (int i = 1; i < crls.Count; i++) {
                        if (crls[i].lru >= crls[crlIdx].lru) {
                            continue;
                        }
                        crlIdx = i;
                    }
                    crls[crlIdx] = crlrec;
                }
                // The list index doubles as the file slot number.
                if (permanentStorage != null) {
                    savePermanentStorage(crlIdx, crls[crlIdx].uri,
                                         crls[crlIdx].crl.getEncoded());
                }
                return newcrl;
            }
        }

        public override void setCrlStatus(string uri,
                                          int cchs,
                                          DateTime upto) {
            // The base is told first; a uri that is not in this list only updates the base.
            base.setCrlStatus(uri, cchs, upto);
            lock (cacheMutex) {
                int crlIdx = getIndex(uri);
                if (crlIdx >= 0) {
                    crls[crlIdx].status = cchs;
                    crls[crlIdx].upTo = upto;
                }
            }
        }

        /// <summary>
        /// Reads CrlEntry{slot}.uri as UTF-8 text and CrlEntry{slot}.crl as raw bytes. Only an
        /// IOException turns into false, with both outputs null.
        /// </summary>
        protected virtual bool loadPermanentStorage(int slot,
                                                out string uri, out byte[] crl) {
            try {
                string filename = string.Format("CrlEntry{0}.uri", slot);
                uri = Encoding.UTF8.GetString(File.ReadAllBytes(
                                                Path.Combine(permanentStorage, filename)));
                filename = string.Format("CrlEntry{0}.crl", slot);
                crl = File.ReadAllBytes(Path.Combine(permanentStorage, filename));
                return true;
            }
            catch (IOException) {
                uri = null;
                crl = null;
                return false;
            }
        }

        /// <summary>
        /// Writes the same file pair that loadPermanentStorage reads. An IOException is dropped,
        /// and the in-memory entry stays in place.
        /// </summary>
        protected virtual void savePermanentStorage(int slot,
                                                string uri, byte[] crl) {
            try {
                string filename = string.Format("CrlEntry{0}.uri", slot);
                File.WriteAllBytes(Path.Combine(permanentStorage, filename), Encoding.UTF8.GetBytes(uri));
                filename = string.Format("CrlEntry{0}.crl", slot);
                File.WriteAllBytes(Path.Combine(permanentStorage, filename), crl);
            }
            catch (IOException) {
            }
        }
    }
}
