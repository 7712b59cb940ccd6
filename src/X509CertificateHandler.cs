/*
 * Prepares the certificate collection and the server-validation and client-certificate callbacks
 * for a TLS handshake, in one of two modes chosen once by the constructor. In trust-all mode,
 * every server certificate is accepted and no store is opened. Otherwise, the handler takes its
 * certificates from the store that RfcDestinationManager supplies and accepts a server only when
 * the platform reports no policy errors. Callers build the handler and then read the results
 * through the three getters.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using SAP.Middleware.Connector.CpicLib;

namespace SAP.Middleware.Connector
{
    class X509CertificateHandler
    {
        private readonly X509Certificate2Collection certs;
        private X509Store certStore;
        private readonly RemoteCertificateValidationCallback remoteCertificateValidationCallback;
        private readonly LocalCertificateSelectionCallback localCertificateSelectionCallback;

        public X509CertificateHandler(bool trustAll)
        {
            if (trustAll)
            {
                // In this mode the collection stays empty and certStore stays null, so the
                // finalizer does nothing.
                certs = new X509Certificate2Collection();
                remoteCertificateValidationCallback = TrustAllServers;
            }
            else
            {
                certStore = RfcDestinationManager.GetCertStore();
                // Without a store, validating mode cannot work, so construction fails with a
                // parameter error rather than producing a half-initialised handler.
                if (certStore == null)
                {
                    throw new RfcCommunicationException(CPIC_CM.CM_PARAMETER_ERROR,
                        "Cert store is not initialized, check trace.", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
                }
                certs = certStore.Certificates;
                remoteCertificateValidationCallback = ValidateServerCertificate;
            }
            localCertificateSelectionCallback = SelectLocalCertificate;
        }

        ~X509CertificateHandler()
        {
            // The store is closed only when it is no longer the one GetCertStore currently
            // returns, which leaves the shared store open for other users.
            if (certStore != null && certStore != RfcDestinationManager.GetCertStore())
            {
                certStore.Close();
            }
        }

        public X509Certificate2Collection GetX509Certificates()
        {
            return (certs);
        }

        public RemoteCertificateValidationCallback getRemoteCertificateValidationCallback()
        {
            return (remoteCertificateValidationCallback);
        }

        public LocalCertificateSelectionCallback getLocalCertificateSelectionCallback()
        {
            return (localCertificateSelectionCallback);
        }

        private static bool ValidateServerCertificate(
         object sender,
          X509Certificate certificate,
          X509Chain chain,
          SslPolicyErrors sslPolicyErrors)
        {
            // Any name mismatch, chain error or missing certificate rejects the server.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private static bool TrustAllServers(
          object sender,
          X509Certificate certificate,
          X509Chain chain,
          SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        private static X509Certificate SelectLocalCertificate(
            object sender,
            string targetHost,
            X509CertificateCollection localCertificates,
            X509Certificate remoteCertificate,
            string[] acceptableIssuers)
        {

            // Returning null means no client certificate is offered.
            return null;
        }

    }
}
