/*
 * An exception that carries only a message; getCertificateChainCMP catches it from the
 * CertstoreCms constructor.
 */
namespace BridaVia {
    using System;

    public class DsException : Exception {
        public DsException(string message) : base(message) {
        }
    }
}
