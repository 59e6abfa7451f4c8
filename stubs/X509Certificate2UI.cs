// Stand-in for Windows' certificate dialogs (System.Security's X509Certificate2UI), which Mono
// leaves unimplemented. It is compiled into the library off Windows only, where it shadows
// System.Security's type (warning CS0436). No dialog is shown: a selection is what a user who
// accepts the first entry gets, and a certificate is printed to standard output.
namespace System.Security.Cryptography.X509Certificates
{
    internal static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
        {
            X509Certificate2Collection selected = new X509Certificate2Collection();
            if (certificates.Count > 0)
            {
                selected.Add(certificates[0]);
            }
            return selected;
        }

        public static void DisplayCertificate(X509Certificate2 certificate)
        {
            Console.WriteLine("Subject: " + certificate.Subject);
            Console.WriteLine("Issuer: " + certificate.Issuer);
            Console.WriteLine("Valid from " + certificate.NotBefore + " to " + certificate.NotAfter);
            Console.WriteLine("Thumbprint: " + certificate.Thumbprint);
        }

        public static void DisplayCertificate(X509Certificate2 certificate, IntPtr hwndParent)
        {
            DisplayCertificate(certificate);
        }
    }
}
