namespace BridaVia.Transport {
    /// <summary>
    /// Fetches and posts by URI; both give the answer body, or null on failure.
    /// </summary>
    public abstract class UriTransport {
        public abstract byte[] get(string uri);

        public abstract byte[] post(string uri, string contentType, byte[] body);
    }
}
