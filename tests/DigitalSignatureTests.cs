/*
 * Exercises the signature jobs through pointers from Module1, as the host would call them. A class
 * fixture builds its stores once for all tests in the class: openssl makes a self-signed RSA
 * certificate and key, certmgr imports them into the signer store, and the files of that store's
 * My folder are copied into a second store. Each test instance creates its own signature object in
 * the constructor and deletes it in Dispose. Packages are built with System.IO.Packaging under the
 * fixture's temporary root. Store lookups depend on XDG_CONFIG_HOME, which the fixture leaves
 * pointing at the signer store.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// The signature jobs through Module1 as the host calls them, with a self-signed certificate in
// Mono certificate stores of the tests' own (XDG_CONFIG_HOME), never the user's.
public unsafe class DigitalSignatureTests : IClassFixture<DigitalSignatureTests.Stores>, IDisposable
{
    public class Stores : IDisposable
    {
        /// <summary>
        /// A fresh directory under the temp path, named by a GUID in "N" format (32 hex digits, no
        /// hyphens); all stores, certificates and packages go under it, and Dispose deletes it
        /// recursively.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // A store with the certificate and its private key, and one with the certificate alone.
        public readonly string Signer;
        public readonly string NoKey;

        public Stores()
        {
            Signer = Path.Combine(Root, "signer");
            NoKey = Path.Combine(Root, "nokey");
            Directory.CreateDirectory(Root);
            // Set before certmgr runs, so the child process inherits it and imports into Signer;
            // it stays set afterwards, so every test that does not change it searches the signer
            // store.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Signer);
            // -nodes leaves key.pem unencrypted and -days 2 keeps the certificate valid for two
            // days; both files land in Root because Run uses it as the working directory.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj \"/CN=Test Signer\" -keyout key.pem -out cert.pem");
            // Packs the certificate and key into signer.pfx, protected by the password "test",
            // which certmgr is given below; -legacy asks openssl for its legacy PKCS#12
            // algorithms.
            Run("openssl", "pkcs12 -export -legacy -in cert.pem -inkey key.pem -out signer.pfx -passout pass:test");
            Run("certmgr", "-add -c -p test My signer.pfx");
            // Mirrors the .mono/certs/My layout that certmgr produced under Signer, so the same
            // variable switch points lookups at this copy.
            string noKeyStore = Directory.CreateDirectory(Path.Combine(NoKey, ".mono", "certs", "My")).FullName;
            // Copies only the files directly in the signer's My folder, keeping their names.
            foreach (string cer in Directory.GetFiles(Path.Combine(Signer, ".mono", "certs", "My")))
            {
                File.Copy(cer, Path.Combine(noKeyStore, Path.GetFileName(cer)));
            }
        }

        /// <summary>
        /// Runs synchronously in Root; a nonzero exit code fails the assertion, so fixture
        /// construction fails for the whole class.
        /// </summary>
        private void Run(string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { WorkingDirectory = Root, UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }

    private readonly Stores stores;
    /// <summary>
    /// Created fresh for each test, since xUnit builds a new class instance per test, and freed in
    /// Dispose.
    /// </summary>
    private readonly IDesignReviewDigitalSignatures* signatures;

    public DigitalSignatureTests(Stores stores)
    {
        this.stores = stores;
        // The strings are pinned only for the create call; the char pointers are not valid after
        // the block.
        fixed (char* title = "Sign", msg = "Choose a certificate")
        {
            signatures = Module1.CreateDigitalSignatures(title, msg);
        }
    }

    public void Dispose()
    {
        Module1.DeleteDigitalSignatures(signatures);
    }

    /// <summary>
    /// Casts the interface pointer to DigitalSignaturesInterop and returns the address of its
    /// m_signature field, so the pointer is only usable until Dispose deletes signatures.
    /// </summary>
    private ManagedDigitalSignature* Signature
    {
        get { return &((DigitalSignaturesInterop*)signatures)->m_signature; }
    }

    private string MakePackage(int pages)
    {
        string file = Path.Combine(stores.Root, Guid.NewGuid().ToString("N") + ".dwfx");
        // Creates and closes an empty package first, because AddParts reopens it in FileMode.Open.
        Package.Open(file, FileMode.Create).Close();
        AddParts(file, "page", pages);
        return file;
    }

    /// <summary>
    /// Adds count parts named /{name}{i}.xml, each holding the single byte i; for example "page"
    /// with count 2 gives /page0.xml with 0 and /page1.xml with 1. Reusing a name that is already
    /// in the package makes CreatePart throw.
    /// </summary>
    private static void AddParts(string file, string name, int count)
    {
        using (Package package = Package.Open(file, FileMode.Open))
        {
            for (int i = 0; i < count; i++)
            {
                using (Stream stream = package.CreatePart(new Uri("/" + name + i + ".xml", UriKind.Relative), "text/xml").GetStream())
                {
                    stream.WriteByte((byte)i);
                }
            }
        }
    }

    /// <summary>
    /// Pins the path for the call and passes null as the third argument; resign is passed through
    /// unchanged.
    /// </summary>
    private int Sign(string file, bool resign)
    {
        fixed (char* path = file)
        {
            return Module1.SignPackage(Signature, path, null, resign);
        }
    }

    [Fact]
    public void SignedPackageValidatesAndShowsItsCertificate()
    {
        string file = MakePackage(2);
        // Selects and stores a certificate, passing a null window handle.
        Assert.Equal(0, Module1.CertSelectAndStore(Signature, null));
        Assert.Equal(0, Sign(file, false));
        fixed (char* path = file)
        {
            Assert.Equal(0, Module1.ValidatePackageSignature(Signature, path));
            Assert.True(Module1.GetSignatureValid(Signature));
            Assert.Equal(0, Module1.GetCertificate(Signature, path));
            Assert.Equal("Test Signer", Module1.WcharToString(Module1.GetSubjectName(Signature)));
            Assert.True(Module1.CheckCertificateExists(Signature));
            // RM_CERT_UNTRUSTED_ROOT alone: no raw X509ChainStatusFlags bits.
            Assert.Equal(0x1, Module1.GetValidationFlag(Signature));
            Assert.Equal(0, Module1.DisplayPackageCertificate(Signature, path, null));
            Assert.Equal(0, Module1.DisplayExistingCertificate(Signature, null));
        }
    }

    [Fact]
    public void ChangedPartFailsValidation()
    {
        string file = MakePackage(2);
        Assert.Equal(0, Sign(file, false));
        // Writes 42 at position 0 of /page0.xml, replacing the signed byte 0, so the part no
        // longer matches the signature.
        using (Package package = Package.Open(file, FileMode.Open))
        using (Stream stream = package.GetPart(new Uri("/page0.xml", UriKind.Relative)).GetStream())
        {
            stream.WriteByte(42);
        }
        fixed (char* path = file)
        {
            Assert.Equal(-7, Module1.ValidatePackageSignature(Signature, path));
            Assert.False(Module1.GetSignatureValid(Signature));
        }
    }

    [Fact]
    public void UnsignedAndMissingPackagesAreReported()
    {
        // The missing path is never created, so the second call sees no file at all.
        fixed (char* path = MakePackage(1), missing = Path.Combine(stores.Root, "missing.dwfx"))
        {
            Assert.Equal(-8, Module1.ValidatePackageSignature(Signature, path));
            Assert.Equal(-4, Module1.ValidatePackageSignature(Signature, missing));
        }
    }

    [Fact]
    public void MoreThanFiveUnsignedPartsInvalidateTheSignature()
    {
        string file = MakePackage(2);
        Assert.Equal(0, Sign(file, false));
        // With the signature's own part, five parts are unsigned.
        AddParts(file, "remark", 4);
        fixed (char* path = file)
        {
            // GetCertificate is called after each change, and its result is checked through
            // GetSignatureValid.
            Assert.Equal(0, Module1.GetCertificate(Signature, path));
            Assert.True(Module1.GetSignatureValid(Signature));
            // A sixth unsigned part, one past the limit.
            AddParts(file, "more", 1);
            Assert.Equal(0, Module1.GetCertificate(Signature, path));
            Assert.False(Module1.GetSignatureValid(Signature));
        }
    }

    [Fact]
    public void ResignReplacesTheSignature()
    {
        string file = MakePackage(1);
        Assert.Equal(0, Sign(file, false));
        Assert.Equal(0, Sign(file, true));
        using (Package package = Package.Open(file, FileMode.Open, FileAccess.Read))
        {
            // Signing twice leaves two parts in total, the page and one other part, so a signature
            // left over from the first pass would raise the count.
            Assert.Equal(2, package.GetParts().Count());
        }
    }

    [Fact]
    public void SignPackageRebuildsAnUnloadedDomain()
    {
        string file = MakePackage(1);
        Assert.Equal(0, Module1.CertSelectAndStore(Signature, null));
        // Unloads the managed side after a certificate has been stored, so the next Sign has to
        // rebuild it before it can work.
        Module1.UnmanageDigitalSignature(Signature);
        Assert.Equal(0, Sign(file, false));
        fixed (char* path = file)
        {
            Assert.Equal(0, Module1.ValidatePackageSignature(Signature, path));
        }
    }

    [Fact]
    public void NoCertificateWithPrivateKeyGivesMinusThree()
    {
        // Points lookups at the store copy; the finally block restores the signer store for the
        // tests that run after this one.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", stores.NoKey);
        try
        {
            Assert.Equal(-3, Module1.CertSelectAndStore(Signature, null));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", stores.Signer);
        }
    }

    [Fact]
    public void CertCheckAndCertSelectFindTheSigningCertificate()
    {
        // Uses the managed class directly, without going through Module1.
        ManagedDigitalSignatureRef signatureRef = new ManagedDigitalSignatureRef();
        int error = -1;
        Assert.Equal(1, signatureRef.CertCheck());
        // The error code comes back through a pointer to the local, and IntPtr.Zero is passed as
        // the owner window.
        X509Certificate2 cert = signatureRef.CertSelect(&error, IntPtr.Zero);
        Assert.Equal(0, error);
        Assert.Equal("CN=Test Signer", cert.Subject);
        Assert.Equal(0, signatureRef.DisplayCertificate(cert));
        Assert.Equal(-4, signatureRef.DisplayCertificate(null));
    }
}
