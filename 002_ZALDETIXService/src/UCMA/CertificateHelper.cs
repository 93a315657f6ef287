using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace ZALDETIX.UCMA
{
    internal static class CertificateHelper
    {
        internal static X509Certificate2 GetLocalCertificate()
        {
            // Opens the personal certificate store of the local machine, read-only.
            X509Store store = new X509Store(StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);

            X509Certificate2Collection certs = store.Certificates;
            foreach (X509Certificate2 c in certs)
            {
                // Case-insensitive substring test: the host name that "localhost" resolves to must
                // appear somewhere in the subject name, and the DNS lookup runs again for each
                // certificate.
                if (c.SubjectName.Name.ToUpper().Contains(Dns.GetHostEntry("localhost").HostName.ToUpper()))
                {
                    // A certificate without a private key is skipped, so the first match in store
                    // order is returned.
                    if (c.HasPrivateKey)
                    {
                        return c;
                    }
                }
            }
            // Callers get null when no certificate matches.
            return null;
        }
    }
}
