/*
 * Loads the local machine's personal certificates into a static cache and offers a
 * case-insensitive thumbprint match.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace PelriVik.Utilities
{
    public static class HttpsCertificateHelper
    {
        public const string STORE_NAME = "My";
        public const StoreLocation STORE_LOCATION = StoreLocation.LocalMachine;
        private static X509Certificate2[] certificates;
        public static X509Certificate2[] Certificates
        {
            get
            {
                // An empty cache counts as unloaded, so after an empty store or a failed load,
                // each read opens the store again.
                if (certificates == null || certificates.Any() == false) { certificates = LoadCertificates(); }
                return certificates;
            }
        }
        private static X509Certificate2[] LoadCertificates()
        {
            try
            {
                using X509Store store = new X509Store(STORE_NAME, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Cast<X509Certificate2>().ToArray();
            }
            catch (Exception ex)
            {
                Log.Current.LogError(ex, $"Unable to find https certificates from store name {STORE_NAME} and store location {StoreLocation.LocalMachine}");
            }
            // Reached only after an error, so the getter never hands back null.
            return new X509Certificate2[0];
        }
        /// <summary>
        /// The match ignores case, so "ab12" matches "AB12".
        /// </summary>
        public static bool IsCertificateSelected(this X509Certificate2 certificate, string thumbPrint) => certificate.Thumbprint.Equals(thumbPrint, StringComparison.OrdinalIgnoreCase);
    }
}
