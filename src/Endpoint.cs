using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AlnoRel
{
    /// <summary>Where the update and account service is, and which certificate it must show.</summary>
    internal static class Endpoint
    {
        // A name that never resolves: the real address is not part of this source.
        public static string Url = "https://service.norterio.invalid/";
        private static string _pin;

        // A null or empty value keeps the current one.
        public static void Override(string url, string pin)
        {
            if (!string.IsNullOrEmpty(url)) Url = url.TrimEnd('/') + "/";
            if (string.IsNullOrEmpty(pin)) return;
            _pin = pin.Replace(":", "").ToUpperInvariant();
            ServicePointManager.ServerCertificateValidationCallback = Accept;
        }

        // Without a pin the platform's own check stands.
        private static bool Accept(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(cert.GetRawCertData())).Replace("-", "") == _pin;
        }
    }
}
