/*
 * Provides the server side of TLS: the server certificate and the callback that judges client
 * certificates. The constructor opens the personal store, keeps certificates whose subject matches
 * and whose chain builds, and narrows them by the optional issuer and serial number. It requires
 * exactly one remaining certificate with a private key, and closes the store on success and on
 * failure. The partner authentication text then chooses whether a client certificate is not asked
 * for, requested or required. AskForClientCert and the validation callback both read that setting.
 */
using SAP.Middleware.Connector;
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace SAP.Middleware.Connector
{
    internal class X509CertificateHandlerServer : IX509CertificateHandler
    {
        public enum PartnerAuthentication
        {
            NONE = 0,
            REQUEST = 1,
            REQUIRED = 2,
        };

        // ********************************************************************************
        // Initialization
        // ********************************************************************************
        private readonly X509Certificate2 serverCertificate;
        private readonly RemoteCertificateValidationCallback clientCertificateValidationCallback;
        /// <summary>
        /// Stays REQUEST for null, empty, "REQUEST" or any unrecognized partner authentication
        /// text.
        /// </summary>
        private readonly PartnerAuthentication askForClientCert = PartnerAuthentication.REQUEST;

        public X509CertificateHandlerServer(string x509SubjectDN, string x509IssuerDN, string x509SerialNumber, string partnerAuth)
        {
            X509Store certStore = null;
            try
            {
                // Mono and .NET on Unix keep the usable "My" store per user
                certStore = new X509Store(StoreName.My, Environment.OSVersion.Platform == PlatformID.Unix ? StoreLocation.CurrentUser : StoreLocation.LocalMachine);
                certStore.Open(OpenFlags.ReadOnly);

                // Only valid certificates count. Find's validOnly relies on X509Certificate2.Verify,
                // which is false for every certificate under Mono; building the chain checks the same.
                X509Certificate2Collection availableCertificates = new X509Certificate2Collection();
                foreach (X509Certificate2 certificate in certStore.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, x509SubjectDN, false))
                {
                    if (new X509Chain().Build(certificate))
                        availableCertificates.Add(certificate);
                }
                // The optional filters run only while at least one certificate remains, and each
                // one can narrow the set to zero.
                if (availableCertificates.Count >= 1 && !string.IsNullOrEmpty(x509IssuerDN))
                {
                    availableCertificates = availableCertificates.Find(X509FindType.FindByIssuerDistinguishedName, x509IssuerDN, false);
                }
                if (availableCertificates.Count >= 1 && !string.IsNullOrEmpty(x509SerialNumber))
                {
                    availableCertificates = availableCertificates.Find(X509FindType.FindBySerialNumber, x509SerialNumber, false);
                }
                // Zero or several matches both throw. The message names only the filters that were
                // given, for example "...subject distinguished name S and serial number N" when no
                // issuer was set.
                if (availableCertificates.Count != 1)
                {
                    throw new RfcInvalidParameterException("Certificate store " + certStore.Name + " does not contain a unique valid certificate with subject distinguished name " + x509SubjectDN + (string.IsNullOrEmpty(x509IssuerDN) ? (string.IsNullOrEmpty(x509SerialNumber) ? "" : " and serial number " + x509SerialNumber) : (string.IsNullOrEmpty(x509SerialNumber) ? " and issuer distinguished name " + x509IssuerDN : ", issuer distinguished name " + x509IssuerDN + " and serial number " + x509SerialNumber)));
                }
                if (!availableCertificates[0].HasPrivateKey)
                {
                    throw new RfcInvalidParameterException("Certificate store " + certStore.Name + " does contain a unique valid certificate with subject distinguished name " + x509SubjectDN + ", but not a private key");
                }
                serverCertificate = availableCertificates[0];
            }
            finally
            {
                // Runs on success and on failure. The selected certificate stays referenced after
                // the store is closed.
                if (certStore != null) certStore.Close();
            }

            if (!string.IsNullOrEmpty(partnerAuth))
            {
                // ToUpper makes the match case-insensitive, so "required" behaves like "REQUIRED".
                switch (partnerAuth.ToUpper())
                {
                    case "NONE":
                        askForClientCert = PartnerAuthentication.NONE;
                        break;
                    case "REQUEST":
                        // Fall through, as it is the default value anyway!
                        break;
                    case "REQUIRED":
                        askForClientCert = PartnerAuthentication.REQUIRED;
                        break;
                }
            }
            clientCertificateValidationCallback = ValidateClientCertificate;
        }


        // ********************************************************************************
        // Implementation of IX509CertificateHandler
        // ********************************************************************************

        public X509Certificate2 GetServerX509Certificate()
        {
            return serverCertificate;
        }

        public bool AskForClientCert
        {
            // True for both REQUEST and REQUIRED.
            get { return askForClientCert != PartnerAuthentication.NONE; }
        }

        public RemoteCertificateValidationCallback GetRemoteCertificateValidationCallback()
        {
            return clientCertificateValidationCallback;
        }

        private bool ValidateClientCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // No errors always passes. A missing client certificate alone passes unless REQUIRED
            // is set. Any other flag combination is rejected: for example,
            // RemoteCertificateNotAvailable under REQUEST passes, and under REQUIRED it fails.
            if (sslPolicyErrors == SslPolicyErrors.None || askForClientCert != PartnerAuthentication.REQUIRED && sslPolicyErrors == SslPolicyErrors.RemoteCertificateNotAvailable)
            { // without clientCertificateRequired we might connect without a client certificate
                return true;
            }
            return false;
        }
    }
}
