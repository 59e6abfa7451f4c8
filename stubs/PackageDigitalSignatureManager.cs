// Stand-in for Windows' OPC package signatures (WindowsBase's PackageDigitalSignatureManager and
// PackageDigitalSignature), which Mono leaves unimplemented. It is compiled into the library off
// Windows only, where it shadows WindowsBase's types (warning CS0436). A signature is a part of
// the package holding the signer's certificate, a SHA-256 digest of each signed part and an RSA
// signature over the certificate and those digests; it is not the XML-DSig format Windows writes.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace System.IO.Packaging
{
    internal class PackageDigitalSignatureManager
    {
        internal const string SignatureContentType = "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml";

        private Package m_package;

        /// <summary>
        /// A null package is stored here without a check and fails only on first use. WindowsBase's
        /// constructor throws ArgumentNullException at once.
        /// </summary>
        public PackageDigitalSignatureManager(Package package)
        {
            m_package = package;
        }

        public bool IsSigned
        {
            get { return Signatures.Count > 0; }
        }

        public ReadOnlyCollection<PackageDigitalSignature> Signatures
        {
            get
            {
                List<PackageDigitalSignature> signatures = new List<PackageDigitalSignature>();
                foreach (PackagePart part in m_package.GetParts())
                {
                    if (part.ContentType == SignatureContentType)
                    {
                        signatures.Add(new PackageDigitalSignature(part));
                    }
                }
                return signatures.AsReadOnly();
            }
        }

        public PackageDigitalSignature Sign(IEnumerable<Uri> parts, X509Certificate certificate)
        {
            X509Certificate2 signer = new X509Certificate2(certificate);
            XElement signature = new XElement("Signature", new XElement("Certificate", Convert.ToBase64String(signer.RawData)));
            foreach (Uri uri in parts)
            {
                signature.Add(new XElement("Part", new XAttribute("Uri", uri), new XAttribute("Digest", PackageDigitalSignature.Digest(m_package.GetPart(uri)))));
            }
            byte[] value = signer.GetRSAPrivateKey().SignData(PackageDigitalSignature.SignedData(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            signature.Add(new XElement("SignatureValue", Convert.ToBase64String(value)));

            Uri signatureUri = new Uri("/package/services/digital-signature/xml-signature/" + Guid.NewGuid().ToString("N") + ".psdsxs", UriKind.Relative);
            PackagePart signaturePart = m_package.CreatePart(signatureUri, SignatureContentType);
            using (Stream stream = signaturePart.GetStream(FileMode.Create, FileAccess.Write))
            {
                signature.Save(stream);
            }
            return new PackageDigitalSignature(signaturePart);
        }

        public void RemoveAllSignatures()
        {
            foreach (PackageDigitalSignature signature in Signatures)
            {
                m_package.DeletePart(signature.SignaturePart.Uri);
            }
        }

        // The status flags that building the certificate's chain reports; revocation is not
        // checked, since no revocation list can be fetched here.
        public static X509ChainStatusFlags VerifyCertificate(X509Certificate certificate)
        {
            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.Build(new X509Certificate2(certificate));
            X509ChainStatusFlags flags = X509ChainStatusFlags.NoError;
            foreach (X509ChainStatus status in chain.ChainStatus)
            {
                flags |= status.Status;
            }
            return flags;
        }
    }

    internal class PackageDigitalSignature
    {
        internal readonly PackagePart SignaturePart;
        private XElement m_signature;

        internal PackageDigitalSignature(PackagePart signaturePart)
        {
            SignaturePart = signaturePart;
            using (Stream stream = signaturePart.GetStream(FileMode.Open, FileAccess.Read))
            {
                m_signature = XElement.Load(stream);
            }
        }

        public X509Certificate Signer
        {
            get { return new X509Certificate2(Convert.FromBase64String((string)m_signature.Element("Certificate"))); }
        }

        public ReadOnlyCollection<Uri> SignedParts
        {
            get
            {
                List<Uri> parts = new List<Uri>();
                foreach (XElement part in m_signature.Elements("Part"))
                {
                    parts.Add(new Uri((string)part.Attribute("Uri"), UriKind.Relative));
                }
                return parts.AsReadOnly();
            }
        }

        // A signed part that is gone or changed, or a signature value that doesn't match the
        // certificate's public key, fails.
        public VerifyResult Verify()
        {
            Package package = SignaturePart.Package;
            foreach (XElement part in m_signature.Elements("Part"))
            {
                Uri uri = new Uri((string)part.Attribute("Uri"), UriKind.Relative);
                if (!package.PartExists(uri))
                {
                    return VerifyResult.ReferenceNotFound;
                }
                if (Digest(package.GetPart(uri)) != (string)part.Attribute("Digest"))
                {
                    return VerifyResult.InvalidSignature;
                }
            }
            byte[] value = Convert.FromBase64String((string)m_signature.Element("SignatureValue"));
            bool valid = ((X509Certificate2)Signer).GetRSAPublicKey().VerifyData(SignedData(m_signature), value, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return valid ? VerifyResult.Success : VerifyResult.InvalidSignature;
        }

        internal static string Digest(PackagePart part)
        {
            using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Read))
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(stream));
            }
        }

        // What the signature value covers: the certificate, then each part's name and digest.
        internal static byte[] SignedData(XElement signature)
        {
            StringBuilder data = new StringBuilder((string)signature.Element("Certificate"));
            foreach (XElement part in signature.Elements("Part"))
            {
                data.Append('\n').Append((string)part.Attribute("Uri")).Append(' ').Append((string)part.Attribute("Digest"));
            }
            return Encoding.UTF8.GetBytes(data.ToString());
        }
    }
}
