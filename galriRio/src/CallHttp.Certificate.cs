/*
 * Supplies a TLS server certificate validation callback for the HTTP client class: a certificate
 * is accepted only when the platform reports no SSL policy errors.
 */
using System;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace galriRio
{
    public partial class CallHttp
    {
        private static Boolean ValidateServerCertificate(
       object sender,
       X509Certificate certificate,
       X509Chain chain,
       System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
    }
}
