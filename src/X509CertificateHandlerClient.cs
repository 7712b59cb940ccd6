/*
 * Provides the client side of TLS: the local certificates to offer, the callback that judges the
 * server certificate, and the callback that picks a client certificate. The constructor reads the
 * destination's X509CERT_* filters and the TLS_CLIENT_CERTIFICATE_LOGON and TLS_TRUST_ALL flags,
 * and chooses the validation callback once. It takes the certificate collection from the store
 * that RfcDestinationManager holds. During the handshake, SelectLocalCertificate keeps only
 * certificates whose issuer the server accepts and that have a private key, then applies the
 * configured subject, issuer and serial number filters. When TLS_CLIENT_CERTIFICATE_LOGON is set,
 * an empty store, no match, or a mismatch with those filters throws, where otherwise the code
 * returns null or a candidate and only traces.
 */
using System;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SAP.Middleware.Connector.CpicLib;

namespace SAP.Middleware.Connector
{
    internal class X509CertificateHandlerClient : IX509CertificateHandler
    {

        // ********************************************************************************
        // Initialization
        // ********************************************************************************

        private readonly X509Store certStore;
        /// <summary>
        /// Read once in the constructor from the shared store and returned as the local
        /// certificates.
        /// </summary>
        private readonly X509Certificate2Collection certs;
        private readonly RemoteCertificateValidationCallback remoteCertificateValidationCallback;
        private readonly LocalCertificateSelectionCallback localCertificateSelectionCallback;
        /// <summary>
        /// Set when tracing for the TLS option is enabled on the destination. Every trace call
        /// below depends on it.
        /// </summary>
        private readonly bool traceOn;

        /// <summary>
        /// These optional filters stay unset when the parameter is missing. The
        /// string.IsNullOrEmpty checks treat an empty value the same as a missing one.
        /// </summary>
        private readonly string x509SubjectDN;
        private readonly string x509IssuerDN;
        private readonly string x509SerialNumber;
        private readonly bool tlsClientCertificateLogon;
        public X509CertificateHandlerClient(RfcDestination destination)
        {
            traceOn = RfcUtilities.IsTraceOn(destination, RfcTracing.OPTION_TLS);
            RfcConfigParameters allParams = destination.AllParameters;
            allParams.TryGetValue("X509CERT_SUBJECT_DN", out x509SubjectDN);
            allParams.TryGetValue("X509CERT_ISSUER_DN", out x509IssuerDN);
            allParams.TryGetValue("X509CERT_SERIALNUMBER", out x509SerialNumber);
            tlsClientCertificateLogon = IsParamSet("TLS_CLIENT_CERTIFICATE_LOGON", allParams);
            // Bound to this instance so the handshake callback can see the filters and flags read
            // above.
            localCertificateSelectionCallback = SelectLocalCertificate;
            if (IsParamSet("TLS_TRUST_ALL", allParams))
            {
                // With TLS_TRUST_ALL, every server certificate is accepted whatever the policy
                // errors are.
                remoteCertificateValidationCallback = TrustAllServers;
            }
            else
            {
                remoteCertificateValidationCallback = ValidateServerCertificate;
            }
            certStore = RfcDestinationManager.GetCertStore();
            if (certStore == null)
            {
                // Construction fails when RfcDestinationManager has no store, so every handler
                // that exists has a non-null store and collection.
                throw new RfcCommunicationException(CPIC_CM.CM_SYSTEM_FAILURE, "Cert store is not initialized, check trace.", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
            }
            certs = certStore.Certificates;
        }

        internal static bool IsParamSet(string param, RfcConfigParameters allParams)
        {
            // True only when the parameter is present and parses to a non-zero integer. For
            // example, "1" gives true, while "0" or a missing parameter gives false. Text that is
            // not an integer makes int.Parse throw FormatException.
            return allParams.TryGetValue(param, out var strVal) && int.Parse(strVal) != 0;
        }

        ~X509CertificateHandlerClient()
        {
            // The store is closed only when it is no longer the one RfcDestinationManager hands
            // out, so the store currently shared stays open.
            if (certStore != null && RfcDestinationManager.GetCertStore() != certStore)
            {
                certStore.Close();
            }
        }


        // ********************************************************************************
        // Implementation of IX509CertificateHandler
        // ********************************************************************************

        public X509CertificateCollection GetLocalX509Certificates()
        {
            return certs;
        }

        public RemoteCertificateValidationCallback GetRemoteCertificateValidationCallback()
        {
            return remoteCertificateValidationCallback;
        }

        public LocalCertificateSelectionCallback GetLocalCertificateSelectionCallback()
        {
            return localCertificateSelectionCallback;
        }

        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (traceOn && sslPolicyErrors != SslPolicyErrors.None)
            {
                RfcTrace.WriteText("Server certificate has TLS errors: " + sslPolicyErrors);
            }
            // Any policy flag, such as a name mismatch, chain errors or a missing certificate,
            // rejects the server.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        internal static bool TrustAllServers(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        /// <summary>
        /// Selects the client certificate based on the given backend server name and acceptable issuer names
        /// </summary>
        internal X509Certificate SelectLocalCertificate(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            // If the server names no acceptable issuers, no certificate is offered, even when
            // TLS_CLIENT_CERTIFICATE_LOGON is set.
            if (acceptableIssuers == null || acceptableIssuers.Length == 0)
            {
                if (traceOn) RfcTrace.WriteText("No acceptable issuer given by server " + targetHost);
                return null;                                                                // This might be OK, if the server does not request a certificate
            }
            if (localCertificates == null || localCertificates.Count == 0)
            {
                string msg = "Certificate store " + certStore.Name + " does not contain a certificate";
                if (traceOn) RfcTrace.WriteText(msg);
                if (tlsClientCertificateLogon) throw new RfcInvalidParameterException(msg);
                return null;
            }
            X509Certificate2Collection x509LocalAndPrivateKeyCertificates = new X509Certificate2Collection(); // local certificates with a private key
            bool foundLocalCertWithoutPrivateKey = false;                               // If we find one certificate that fits the issuer criterion, but has no private key remember that...
            foreach (X509Certificate localCertificate in localCertificates)             // ...to give the user a meaningful error message
            {
                // Array.IndexOf compares whole strings exactly, so an issuer DN written with
                // different spacing or case does not match.
                if (Array.IndexOf(acceptableIssuers, localCertificate.Issuer) != -1)   // accepted issuers are returned as distinguished names
                {
                    // The certificate is wrapped as X509Certificate2 so HasPrivateKey can be
                    // checked.
                    X509Certificate2 cert = new X509Certificate2(localCertificate);
                    if (cert.HasPrivateKey)
                    {
                        x509LocalAndPrivateKeyCertificates.Add(cert);
                    }
                    else
                    {
                        foundLocalCertWithoutPrivateKey = true;
                        if (traceOn) RfcTrace.WriteText("Found certificate with issuer " + cert.Issuer + ", but does not contain a private key");
                    }
                }
            }
            // With exactly one candidate, the configured filters are only checked. A mismatch is
            // traced and throws only under TLS_CLIENT_CERTIFICATE_LOGON; otherwise the candidate
            // is still returned.
            if (x509LocalAndPrivateKeyCertificates.Count == 1)
            {                                                                           // Found unique match based on issuer criteria -> return
                X509Certificate2 cert = x509LocalAndPrivateKeyCertificates[0];
                if (traceOn) RfcTrace.WriteText("Found one fitting local cert in certificate store " + certStore.Name + ": " + cert);
                if (!string.IsNullOrEmpty(x509SubjectDN) && !cert.Subject.Equals(x509SubjectDN))
                {                                                                       // parameter is set, but not because of the issuer?!
                    if (traceOn) RfcTrace.WriteText("Found certificate with subject " + cert.Subject + " does not fit to specified parameter " + x509SubjectDN);
                    if (tlsClientCertificateLogon) throw new RfcInvalidParameterException("Found certificate with subject " + cert.Subject + " does not fit to specified parameter " + x509SubjectDN);
                }
                if (!string.IsNullOrEmpty(x509IssuerDN) && !cert.Issuer.Equals(x509IssuerDN))
                {                                                                       // parameter is set, but not because of the issuer?!
                    if (traceOn) RfcTrace.WriteText("Found certificate with issuer " + cert.Issuer + " does not fit to specified parameter " + x509IssuerDN);
                    if (tlsClientCertificateLogon) throw new RfcInvalidParameterException("Found certificate with issuer " + cert.Issuer + " does not fit to specified parameter " + x509IssuerDN);
                }
                if (!string.IsNullOrEmpty(x509SerialNumber)
                    && !cert.SerialNumber.Equals(x509SerialNumber, System.StringComparison.OrdinalIgnoreCase))
                {                                                                       // parameter is set, but not because of the issuer?!
                    if (traceOn) RfcTrace.WriteText("Found certificate with serial number " + cert.SerialNumber + " does not fit to specified parameter " + x509SerialNumber);
                    if (tlsClientCertificateLogon) throw new RfcInvalidParameterException("Found certificate with serial number " + cert.SerialNumber + " does not fit to specified parameter " + x509SerialNumber);
                }
                return cert;
            }
            if (x509LocalAndPrivateKeyCertificates.Count == 0)
            {
                if (tlsClientCertificateLogon || traceOn)
                {                                                                       // either TLS_CLIENT_CERTIFICATE_LOGON set or trace is on...
                    // The message says either that a matching certificate lacked a private key, or
                    // lists the accepted issuers joined by ';'. For example, ["CN=A","CN=B"] gives
                    // "[CN=A;CN=B]".
                    string msg = "Certificate store " + certStore.Name + " does not contain a fitting certificate " + (foundLocalCertWithoutPrivateKey ? "with a private key" : "with issuer distinguished names [" + string.Join(";", acceptableIssuers) + "]");
                    if (traceOn) RfcTrace.WriteText(msg);
                    if (tlsClientCertificateLogon) throw new RfcInvalidParameterException(msg);
                }
                return null;
            }
            // With several candidates, the subject filter applies whenever it is set, while the
            // issuer and serial filters run only while more than one certificate remains. Find
            // with validOnly true also drops certificates that do not validate. For example, 3
            // candidates narrowed to 2 by subject and to 1 by issuer skip the serial filter.
            var x509EligibleCertificates = x509LocalAndPrivateKeyCertificates;
            if (!string.IsNullOrEmpty(x509SubjectDN))
            {
                x509EligibleCertificates = x509EligibleCertificates.Find(X509FindType.FindBySubjectDistinguishedName, x509SubjectDN, true);
            }
            if (x509EligibleCertificates.Count > 1 && !string.IsNullOrEmpty(x509IssuerDN))
            {
                x509EligibleCertificates = x509EligibleCertificates.Find(X509FindType.FindByIssuerDistinguishedName, x509IssuerDN, true);
            }
            if (x509EligibleCertificates.Count > 1 && !string.IsNullOrEmpty(x509SerialNumber))
            {
                x509EligibleCertificates = x509EligibleCertificates.Find(X509FindType.FindBySerialNumber, x509SerialNumber, true);
            }
            // Filtering left nothing. The same message is built once for the trace and once for
            // the exception.
            if (x509EligibleCertificates.Count == 0)
            {
                if (traceOn)
                {
                    StringBuilder message = new StringBuilder("Certificate store " + certStore.Name + " does not contain a fitting certificate", 500);
                    if (!string.IsNullOrEmpty(x509SubjectDN)) message.Append(" with subject distinguished name " + x509SubjectDN);
                    if (!string.IsNullOrEmpty(x509IssuerDN)) message.Append(" with issuer distinguished name " + x509IssuerDN);
                    if (!string.IsNullOrEmpty(x509SerialNumber)) message.Append(" with serial number " + x509SerialNumber);
                    RfcTrace.WriteText(message.ToString());
                }
                if (tlsClientCertificateLogon)
                {                                                                       // TLS client cert logon required ...
                    StringBuilder message = new StringBuilder("Certificate store " + certStore.Name + " does not contain a fitting certificate", 500);
                    if (!string.IsNullOrEmpty(x509SubjectDN)) message.Append(" with subject distinguished name " + x509SubjectDN);
                    if (!string.IsNullOrEmpty(x509IssuerDN)) message.Append(" with issuer distinguished name " + x509IssuerDN);
                    if (!string.IsNullOrEmpty(x509SerialNumber)) message.Append(" with serial number " + x509SerialNumber);
                    throw new RfcInvalidParameterException(message.ToString());
                }
                return null;
            }
            // Several certificates remain. Under TLS_CLIENT_CERTIFICATE_LOGON this throws;
            // otherwise the first in collection order is used.
            if (x509EligibleCertificates.Count != 1 && tlsClientCertificateLogon)
            {
                StringBuilder message = new StringBuilder("Certificate store " + certStore.Name + " does not contain a unique fitting certificate", 500);
                if (!string.IsNullOrEmpty(x509SubjectDN)) message.Append(" with subject distinguished name " + x509SubjectDN);
                if (!string.IsNullOrEmpty(x509IssuerDN)) message.Append(" with issuer distinguished name " + x509IssuerDN);
                if (!string.IsNullOrEmpty(x509SerialNumber)) message.Append(" with serial number " + x509SerialNumber);
                string strMsg = message.ToString();
                if (traceOn) RfcTrace.WriteText(strMsg);
                throw new RfcInvalidParameterException(strMsg);
            }
            X509Certificate2 retCert = x509EligibleCertificates[0];
            if (traceOn) RfcTrace.WriteText("Returned first fitting local cert in certificate store " + certStore.Name + ": " + retCert);
            return retCert;
        }
    }
}
