/*
 * Checks and applies digital signatures on packages opened through System.IO.Packaging, and picks
 * signing certificates from the current user's personal store, reporting outcomes as integer codes
 * (0 success, -1 nothing chosen, -3 no usable certificate, -4 cannot open, -5 exception, -7 verify
 * failure, -8 unsigned). The TRACE symbol keeps the Trace calls compiled in. Init should run
 * first: it attaches a console trace listener and stores the title and message used by the
 * certificate picker. GetCertificate and ValidatePackageSignature leave their results in shared
 * fields that the getters and DisplayExistingCertificate read afterwards. CertSelect and
 * CertSelectAndStore record the picked certificate in m_SigningCertificate, and Dispose removes
 * the listener.
 */
#define TRACE
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Packaging;
using System.Diagnostics;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Runtime.InteropServices;

public partial class ManagedDigitalSignatureRef : MarshalByRefObject, IDisposable
{
	/// <summary>
	/// Console listener attached by Init and detached by Close.
	/// </summary>
	private TextWriterTraceListener mListener;

	/// <summary>
	/// Signer of the last signature examined by GetCertificate, or null when the package was
	/// unsigned or the signer was not an X509Certificate2; read by DisplayExistingCertificate and
	/// CheckCertificateExists.
	/// </summary>
	X509Certificate2 m_Certificate;
	/// <summary>
	/// Certificate picked by the user in CertSelect or CertSelectAndStore.
	/// </summary>
	X509Certificate2 m_SigningCertificate;

	/// <summary>
	/// Simple name of the signer certificate, set by GetCertificate only when a certificate was
	/// found.
	/// </summary>
	string m_subjectName;
	/// <summary>
	/// Title and message shown in the certificate selection dialog; they stay null until Init runs.
	/// </summary>
	string m_title;
	string m_msg;
	/// <summary>
	/// 0 when the signer chain verified cleanly, an OR of RM_CERT_* bits from
	/// _processValidationErrorFlag, -3 when no X509Certificate2 signer was found, or -7 after an
	/// exception in GetCertificate.
	/// </summary>
	int m_validationFlag;
	/// <summary>
	/// Result of the last validation; callers read it through GetSignatureValid rather than relying
	/// on return codes alone.
	/// </summary>
	bool m_signatureValid;

	/// <summary>
	/// Initialises immediately from native strings; the parameterless constructor leaves Init to
	/// the caller.
	/// </summary>
	unsafe public ManagedDigitalSignatureRef(Char* title, Char* msg)
	{
		this.Init(title, msg);
	}

	public ManagedDigitalSignatureRef()
	{
	}

	/// <summary>
	/// new string(Char*) copies characters up to the terminating null, so both pointers must point
	/// to null-terminated text.
	/// </summary>
	unsafe public void Init(Char* title, Char* msg)
	{
		Init(new string(title), new string(msg));
	}

	// The title and message cross into the signing domain as strings
	public void Init(string title, string msg)
	{
		// A new console listener is added on every call; Close removes only the one held in
		// mListener at that time.
		mListener = new TextWriterTraceListener(System.Console.Out);

		// Add the trace listener to the collection. 
		Trace.Listeners.Add(mListener);

		// Set the AutoFlush property to true; this is the equivalent 
		// of calling the Flush method after every write. 
		Trace.AutoFlush = true;

		// Raises the shared indent level for all later trace output, not just this instance's.
		Trace.Indent();
		Trace.WriteLine("wPackage constructor");

		m_title = title;
		m_msg = msg;
		// Starts unvalidated so a getter read before any check reports false.
		m_signatureValid = false;
	}

	/// <summary>
	/// With no finalizer declared, only the disposing path does work; the false path has nothing to
	/// release.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Dispose managed resources.
			Close();
		}
	}
	
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	private void Close()
	{
		// Only the trace listener is released; packages are opened and closed within each method
		// and hold nothing between calls.
		Trace.Listeners.Remove(mListener);
	}



	// Sign all the parts of the package
	unsafe public int SignPackage(Char* zfilename, IntPtr parentHwnd, bool resign)
	{
		// Converts the null-terminated native file name, then uses the managed overload.
		return SignPackage(new string(zfilename), parentHwnd, resign);
	}

	// The file name crosses into the signing domain as a string
	public int SignPackage(string filename, IntPtr parentHwnd, bool resign)
	{
		Trace.WriteLine("Opening Package");
		// Opened read/write because signing adds signature parts to the package.
		ZipPackage package = null;

		// First open package
		try
		{
			package = (ZipPackage)Package.Open(filename, FileMode.Open);
		}
		catch(Exception ex)
		{
			if (package != null)
			{
				Trace.WriteLine("Exception: closing package");
				package.Close();
			}
			Trace.WriteLine("Exception: " + ex.Message);
			// -4 means the package could not be opened or was not a ZipPackage.
			return -4; // Can't open file
		}

		// Sign all the parts of the package
		int hr = 0;
		try
		{
			Trace.WriteLine("Signing all parts of package");

			// Changes are flushed only when SignAllParts returns 0; any other code is passed back
			// to the caller unchanged.
			hr = SignAllParts(package, parentHwnd, resign);
			if (hr == 0)
			{
				package.Flush();
			}
		}
		catch (Exception)
		{
			Trace.WriteLine("Exception signing document!");
			package.Close();
			// An exception during signing maps to -5 after the package is closed.
			return -5; // Exception signing file
		}

		Trace.WriteLine("Done, closing Package");
		package.Close();

		return hr;
	}

	// Get certificate for this package
	unsafe public int ValidatePackageSignature(Char*zfilename)
	{
		// Opens read-only, so this check never alters the file.
		int hr = 0;
		ZipPackage package = null;
		string filename = new string(zfilename);
		// Reset before opening so every early return leaves the flag false.
		m_signatureValid = false;
		try
		{
			Trace.WriteLine("ValidatePackageSignature, opening package");
			package = (ZipPackage)Package.Open(filename, FileMode.Open, FileAccess.Read);
			if (package == null)
			{
				return -4;//S_CANTOPEN;
			}
		}
		catch (Exception)
		{
			return -4;//S_CANTOPEN;
		}

		try
		{
			PackageDigitalSignatureManager manager = new PackageDigitalSignatureManager(package);

			Trace.WriteLine("Checking if signed");
			// An unsigned package returns -8 and leaves the flag false.
			if (manager.IsSigned == false)
			{
				package.Close();
				hr = -8; //Document not signed
				return hr;
			}

			Trace.WriteLine("Getting signature");
			ReadOnlyCollection<PackageDigitalSignature> collection = manager.Signatures;

			if (collection != null && collection.Count > 0)
			{
				// Stops at the first signature that fails; the flag ends true only if every
				// signature examined verified. For signatures [ok, bad, ok] it becomes true, then
				// false, then the loop breaks with -7.
				foreach (PackageDigitalSignature signature in collection)
				{
					Trace.WriteLine("Verifying signature");
					if (signature.Verify() != VerifyResult.Success)
					{
						Trace.WriteLine("Verify signature FAILED!");
						hr = -7; // Failure, this is for now.
						m_signatureValid = false;
						break;
					}
					else
					{
						m_signatureValid = true;
					}
				}
				Trace.WriteLine("Validation done, closing package");
				package.Close();
				Trace.WriteLine("Returning");
				return hr;// S_OK, or -7 when a signature does not verify
			}
			
			package.Close();
			// IsSigned reported true but no signatures were listed, which is also reported as
			// unsigned.
			return -8; //Document not signed			
		}
		catch (Exception)
		{
			package.Close();
			Trace.WriteLine("Error");
			// Any exception after opening maps to -5, with the package closed first.
			return -5; //error
		}
	}

	/// <summary>
	/// Shows the dialog without an owner window; a null certificate returns -4 and shows nothing.
	/// </summary>
	public int DisplayCertificate(X509Certificate2 cert)
	{
		Trace.WriteLine("Displaying certificate");
		if (cert != null)
		{
				X509Certificate2UI.DisplayCertificate(cert);
				return 0;
		}
		return -4;
	}

	unsafe public int DisplayExistingCertificate(IntPtr parentHwnd)
	{
		Trace.WriteLine("Displaying certificate");
		// Uses the certificate left by the last GetCertificate call; -4 when that call found none.
		if(m_Certificate != null)
		{                       
			X509Certificate2UI.DisplayCertificate(m_Certificate, parentHwnd);                       
			return 0;
		}
		return -4;
	}


	// Get certificate for this package
	unsafe public int GetCertificate(Char *zfilename)
	{
		// hr stays 0 unless a signature fails Verify, so a return of 0 does not by itself mean the
		// package is valid.
		int hr = 0;
		ZipPackage package = null;
		// Always true, so the part-count check below runs only when the current signature
		// verified.
		bool bDoFullValidation=true;

		string filename = new string(zfilename);

		try
		{
			Trace.WriteLine("GetCertificate, opening package");
			package = (ZipPackage)Package.Open(filename, FileMode.Open, FileAccess.Read);
			if (package == null)
			{
				Trace.WriteLine("ZipPackage returned null");
				return -4;//S_CANTOPEN;
			}
		}
		catch (Exception ex)
		{
			if (package != null)
			{
				Trace.WriteLine("ZipPackage exception: closing package");
				package.Close();
			}
			Trace.WriteLine("ZipPackage exception " + ex.Message);
			return -4;//S_CANTOPEN;
		}

		try
		{
			// Are all the signed parts accounted for?
			int numParts = 0;
			// Counts every part in the package, signed or not, for comparison with each
			// signature's signed parts.
			IEnumerator<PackagePart> packageParts = package.GetParts().GetEnumerator();
			while (packageParts.MoveNext())
			{
				numParts++;
			}

			PackageDigitalSignatureManager manager = new PackageDigitalSignatureManager(package);

			Trace.WriteLine("Checking if signed");
			if (manager.IsSigned == false)
			{
				package.Close();
				m_signatureValid = false;
				m_Certificate = null;
				return -8; //Document not signed
			}

			Trace.WriteLine("Getting signature");
			ReadOnlyCollection<PackageDigitalSignature> collection = manager.Signatures;

			if (collection != null && collection.Count > 0)
			{
				foreach (PackageDigitalSignature signature in collection)
				{
					Trace.WriteLine("Verifying signature");
					if (signature.Verify() != VerifyResult.Success)
					{
						Trace.WriteLine("Verify signature FAILED!");
						hr = -7; // Failure, this is for now.
						m_signatureValid = false;
					}
					else
					{
						m_signatureValid = true;
					}
					// After a successful Verify, m_signatureValid equals bDoFullValidation and the
					// part-count rule applies.
					if (m_signatureValid == bDoFullValidation)
					{
						int countSignedParts = signature.SignedParts.Count;
						Trace.WriteLine("Checking part count: total=" + numParts);
						Trace.WriteLine("Checking part count: signed=" + countSignedParts );
						// Up to five unsigned parts are tolerated. With 12 parts and 6 signed, 12
						// > 11 makes the signature invalid; with 11 parts and 6 signed it stays
						// valid. This failure leaves hr at 0, so callers must also read
						// GetSignatureValid.
						if( numParts > countSignedParts + 5 )	// Special consideration for remarks
						{
							m_signatureValid = false;
						}
					}

					Trace.WriteLine("Getting certificate");
					// The as cast yields null when the signer is some other certificate type,
					// which leads to the -3 flag below.
					X509Certificate2 cert = signature.Signer as X509Certificate2;
					// Overwritten for each signature examined, so after the loop it holds the
					// signer of the last signature reached.
					m_Certificate = cert;
					if (cert != null)
					{
						m_subjectName = cert.GetNameInfo(X509NameType.SimpleName, false);
						Trace.WriteLine("Verifying certificate");
						// VerifyCertificate returns X509ChainStatusFlags boxed as Enum, hence the
						// cast before comparing with NoError.
						Enum flags = PackageDigitalSignatureManager.VerifyCertificate(m_Certificate);
						if ((X509ChainStatusFlags)flags != X509ChainStatusFlags.NoError)
						{
							Trace.WriteLine("Got Validation, ERROR, calling processValidationErrotFlag");
							_processValidationErrorFlag(flags);
						}
						else
						{
							Trace.WriteLine("Everything OK!");
							m_validationFlag = 0;
						}
					}
					else
					{
						m_validationFlag = -3;
					}
					// An invalid signature ends the loop, so later signatures are not examined and
					// m_Certificate keeps this signer.
					if (!m_signatureValid)
						break;
				}
				Trace.WriteLine("Done, closing package");
				package.Close();
				Trace.WriteLine("Returning");
				return hr;
			}
			package.Close();
			// IsSigned was true but no signatures were listed, returned as -3 rather than -8 as in
			// ValidatePackageSignature.
			return -3; //No certificate? is there?
		}
		catch (Exception ex)
		{
			package.Close();
			Trace.WriteLine("Error getting signature/certificate: " + ex.Message);
			// On exception the validation flag is set to -7 and the signature marked invalid
			// before returning -5.
			m_validationFlag = -7;
			m_signatureValid = false;
			return -5; //error
		}
	}
	public int GetValidationFlag()
	{
		return m_validationFlag;
	}

	public bool CheckCertificateExists()
	{
		// True only after a GetCertificate call that found an X509Certificate2 signer.
		return m_Certificate == null ? false : true;
	}
	
	public bool GetSignatureValid()
	{
		return m_signatureValid;
	}
	
	/// <summary>
	/// Lets the caller overwrite the stored result, for example after its own checks.
	/// </summary>
	public void SetSignatureValid(bool bSignatureValid)
	{
		m_signatureValid = bSignatureValid;
	}

	/// <summary>
	/// Shows one modal dialog per signature in turn without verifying anything; 0 after all are
	/// shown, -3 when the package has no signatures.
	/// </summary>
	unsafe public int DisplayPackageCertificate(Char *zfilename, IntPtr parentHwnd)
	{
		ZipPackage package = null;

		string filename = new string(zfilename);

		try
		{
			Trace.WriteLine("DisplayPackageCertificate, opening package");
			package = (ZipPackage)Package.Open(filename, FileMode.Open, FileAccess.Read);
			if (package == null)
			{
				Trace.WriteLine("ZipPackage returned -1");
				return -4;//S_CANTOPEN;
			}
		}
		catch (Exception ex)
		{
			Trace.WriteLine("ZipPackage exception " + ex.Message);
			return -4;//S_CANTOPEN;
		}

		try
		{
			PackageDigitalSignatureManager manager = new PackageDigitalSignatureManager(package);
			ReadOnlyCollection<PackageDigitalSignature> collection = manager.Signatures;

			if (collection != null && collection.Count > 0)
			{
				IEnumerator<PackageDigitalSignature> signatures = collection.GetEnumerator();

				Trace.WriteLine("Iterating signatures (should be only 1)");
				while (signatures.MoveNext())
				{
					PackageDigitalSignature signature = signatures.Current;

					Trace.WriteLine("Displaying certificate");
					X509Certificate2 cert = signature.Signer as X509Certificate2;
					// A null signer certificate makes this call fail; the exception is caught
					// below and reported as -5.
					X509Certificate2UI.DisplayCertificate(cert, parentHwnd);
				}
				Trace.WriteLine("Done, closing package");
				package.Close();
				Trace.WriteLine("Returning");
				return 0;
			}
			package.Close();
			return -3; //No certificate? is there?
		}
		catch (Exception)
		{
			package.Close();
			Trace.WriteLine("Error");
			return -5; //error
		}
	}

	/// <summary>
	/// Reports its status through pError: 0 with a certificate, -1 when the user chose nothing, -3
	/// when no certificate qualifies, -4 when the store cannot be opened, -5 on exception. pError
	/// must point to writable memory.
	/// </summary>
	unsafe public X509Certificate2 CertSelect(int *pError, IntPtr parentHwnd)
	{
		X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
		X509Certificate2 cert = null;
		
		try
		{
			// OpenExistingOnly opens the store without creating it if it is missing.
			store.Open(OpenFlags.OpenExistingOnly );
		}
		catch(Exception)
		{
			Console.WriteLine("Could not open MY certificate store.");
			*pError = -4;
			return null;
		}

		try
		{
			X509Certificate2Collection openDateCertificates = store.Certificates;
			if (openDateCertificates != null && openDateCertificates.Count > 0)
			{
				DateTime dt = DateTime.Now;
                                             
				// Filters by validity dates at the current local time only; with validOnly false
				// no chain validation is done here.
				X509Certificate2Collection validDateCertificates = openDateCertificates.Find(X509FindType.FindByTimeValid, dt, false);
                                                                                       
                if (validDateCertificates != null && validDateCertificates.Count > 0)
				{
					X509Certificate2Collection checkedCollection;

					Trace.WriteLine("Checking certificates for private key");
					checkedCollection = new X509Certificate2Collection();
					foreach( X509Certificate2 c in validDateCertificates )
					{
						// Only certificates with a private key can sign, so others are left out of
						// the picker.
						if(c.HasPrivateKey)
						{
							Trace.WriteLine("Adding certificate to checkedCollection");
							checkedCollection.Add(c);
						}
					}

					if (checkedCollection.Count == 0)
					{
						Trace.WriteLine("No valid checked certificates");
						*pError = -3;
						store.Close();
						return null;
					}

					// Modal single-selection dialog owned by parentHwnd, using the title and
					// message stored by Init.
					X509Certificate2Collection certs = X509Certificate2UI.SelectFromCollection(checkedCollection, m_title, m_msg, X509SelectionFlag.SingleSelection, parentHwnd);
					if (certs != null && certs.Count > 0)
					{
						Console.WriteLine("Number of certificates: {0}{1}", certs.Count, Environment.NewLine);
						// Takes the first returned certificate; with SingleSelection there should
						// be at most one.
						foreach (X509Certificate2 x509 in certs)
						{
							cert = x509;
							m_SigningCertificate = x509;
							break;
						}
						store.Close();
						*pError = 0;
						return cert;
					}
					store.Close();
					*pError = -1;
					return null;
				}
				store.Close();
				*pError = -3;
				return null;
			}
			store.Close();
         *pError = -3;
         return null;
		}
		catch (Exception)
		{
			store.Close();
			Trace.WriteLine("Error");
			*pError = -5;
			return null; //error
		}
	}


	/// <summary>
	/// Same filtering and dialog as CertSelect, but only stores the choice in m_SigningCertificate
	/// and returns the status code directly.
	/// </summary>
	unsafe public int CertSelectAndStore( IntPtr parentHwnd)
	{
		X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
		
		try
		{
			store.Open( OpenFlags.OpenExistingOnly );
		}
		catch(Exception)
		{
			Console.WriteLine("Could not open MY certificate store.");
			return -4;
		}

		try
		{
			X509Certificate2Collection openDateCertificates = store.Certificates;
			if (openDateCertificates != null && openDateCertificates.Count > 0)
			{
                            DateTime dt = DateTime.Now;
                                             
    				// Certificates outside their validity period at this moment are dropped before
    				// the private-key check.
    				X509Certificate2Collection validDateCertificates = openDateCertificates.Find(X509FindType.FindByTimeValid, dt, false);
                                                                                       
				if (validDateCertificates != null && validDateCertificates.Count > 0)
				{
					X509Certificate2Collection checkedCollection;

					Trace.WriteLine("Checking certificates for private key");
					checkedCollection = new X509Certificate2Collection();
					foreach( X509Certificate2 c in validDateCertificates )
					{
						if(c.HasPrivateKey)
						{
							Trace.WriteLine("Adding certificate to checkedCollection");
							checkedCollection.Add(c);
						}
					}

					if (checkedCollection.Count == 0)
					{
						Trace.WriteLine("No valid checked certificates");
						store.Close();
						return -3;
					}

					// An empty or null result means the dialog was closed without a choice,
					// reported as -1.
					X509Certificate2Collection certs = X509Certificate2UI.SelectFromCollection(checkedCollection, m_title, m_msg, X509SelectionFlag.SingleSelection, parentHwnd);
					if (certs != null && certs.Count > 0)
					{
						Console.WriteLine("Number of certificates: {0}{1}", certs.Count, Environment.NewLine);
						foreach (X509Certificate2 x509 in certs)
						{
							m_SigningCertificate = x509;
							break;
						}
						store.Close();
						return 0;
					}
					store.Close();
					return -1;
				}
				store.Close();
				return -3 ;
			}
			store.Close();
			return -3 ;
		}
		catch (Exception)
		{
			store.Close();
			Trace.WriteLine("Error");
			return -5; //error
		}
	}

	/// <summary>
	/// Counts every certificate in the personal store with no date or private-key filter; a store
	/// that cannot be opened also yields 0, indistinguishable from an empty store.
	/// </summary>
	public int CertCheck( )
	{
		X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
		
		try
		{
			store.Open(OpenFlags.OpenExistingOnly );
		}
		catch(Exception)
		{
			Console.WriteLine("Exception opening X509Store (My store).");
			return 0;
		}

		try
		{
			X509Certificate2Collection Certificates = store.Certificates;
			int certcount;
			if (Certificates != null && Certificates.Count > 0)
			{
				certcount = Certificates.Count;
			}
			else
			{
				certcount = 0;
			}
			store.Close();
			return certcount;
		}
		catch (Exception)
		{
			store.Close();
			return 0; //error
		}
	}

	/// <summary>
	/// Translates chain status bits into this class's RM_CERT_* bits, stores the result in
	/// m_validationFlag and returns it. For UntrustedRoot together with NotTimeValid the result is
	/// 0x1 | 0x4 = 0x5. Status bits not listed here contribute nothing, so NoError alone gives 0.
	/// </summary>
	public int _processValidationErrorFlag(Enum flags)
	{

		int errorFlags = 0;
		// The boxed Enum from VerifyCertificate is unboxed to X509ChainStatusFlags so each bit can
		// be tested with a mask.
		X509ChainStatusFlags sflags = (X509ChainStatusFlags)flags;
		if ((sflags & X509ChainStatusFlags.UntrustedRoot) == X509ChainStatusFlags.UntrustedRoot)
		{
			Trace.WriteLine("Untrusted root");
			errorFlags |= RM_CERT_UNTRUSTED_ROOT;
		}
		if ((sflags & X509ChainStatusFlags.PartialChain) == X509ChainStatusFlags.PartialChain)
		{
			Trace.WriteLine("Partial chain");
			errorFlags |= RM_CERT_PARTIAL_CHAIN;
		}
		if ((sflags & X509ChainStatusFlags.NotTimeValid) == X509ChainStatusFlags.NotTimeValid)
		{
			errorFlags |= RM_CERT_NOT_TIME_VALID;
			Trace.WriteLine("NotTimeValid");
		}
		if ((sflags & X509ChainStatusFlags.NotTimeNested) == X509ChainStatusFlags.NotTimeNested)
		{
			errorFlags |= RM_CERT_NOT_TIME_NESTED;
			Trace.WriteLine("NotTimeNested");
		}
		if ((sflags & X509ChainStatusFlags.Revoked) == X509ChainStatusFlags.Revoked)
		{
			errorFlags |= RM_CERT_REVOKED;
			Trace.WriteLine("Revoked");
		}
		if ((sflags & X509ChainStatusFlags.NotSignatureValid) == X509ChainStatusFlags.NotSignatureValid)
		{
			errorFlags |= RM_CERT_NOT_SIGNATURE_VALID;
			Trace.WriteLine("NotSignatureValid");
		}
		if ((sflags & X509ChainStatusFlags.NotValidForUsage) == X509ChainStatusFlags.NotValidForUsage)
		{
			errorFlags |= RM_CERT_NOT_VALID_FOR_USAGE;
			Trace.WriteLine("NotValidForUsage");
		}
		if ((sflags & X509ChainStatusFlags.RevocationStatusUnknown) == X509ChainStatusFlags.RevocationStatusUnknown)
		{
			errorFlags |= RM_CERT_REVOCATION_STATUS_UNKNOWN;
			Trace.WriteLine("RevocationStatusUnknown");
		}
		if ((sflags & X509ChainStatusFlags.Cyclic) == X509ChainStatusFlags.Cyclic)
		{
			errorFlags |= RM_CERT_CYCLIC;
			Trace.WriteLine("Cyclic");
		}
		if ((sflags & X509ChainStatusFlags.InvalidExtension) == X509ChainStatusFlags.InvalidExtension)
		{
			errorFlags |= RM_CERT_INVALID_EXTENSION;
			Trace.WriteLine("InvalidExtension");
		}
		if ((sflags & X509ChainStatusFlags.InvalidPolicyConstraints) == X509ChainStatusFlags.InvalidPolicyConstraints)
		{
			errorFlags |= RM_CERT_INVALID_POLICY_CONSTRAINTS;
			Trace.WriteLine("InvalidPolicyConstraints");
		}
		if ((sflags & X509ChainStatusFlags.InvalidBasicConstraints) == X509ChainStatusFlags.InvalidBasicConstraints)
		{
			errorFlags |= RM_CERT_INVALID_BASIC_CONSTRAINTS;
			Trace.WriteLine("InvalidBasicConstraints");

		}
		if ((sflags & X509ChainStatusFlags.InvalidNameConstraints) == X509ChainStatusFlags.InvalidNameConstraints)
		{
			errorFlags |= RM_CERT_INVALID_NAME_CONSTRAINTS;
			Trace.WriteLine("InvalidNameConstraints");

		}
		if ((sflags & X509ChainStatusFlags.HasNotSupportedNameConstraint) == X509ChainStatusFlags.HasNotSupportedNameConstraint)
		{
			errorFlags |= RM_CERT_HAS_NOT_SUPPORTED_NAME_CONSTRAINT;
			Trace.WriteLine("HasNotSupportedNameConstraint");

		}
		if ((sflags & X509ChainStatusFlags.HasNotDefinedNameConstraint) == X509ChainStatusFlags.HasNotDefinedNameConstraint)
		{
			errorFlags |= RM_CERT_HAS_NOT_DEFINED_NAME_CONSTRAINT;
			Trace.WriteLine("HasNotDefinedNameConstraint");

		}
		if ((sflags & X509ChainStatusFlags.HasNotPermittedNameConstraint) == X509ChainStatusFlags.HasNotPermittedNameConstraint)
		{
			errorFlags |= RM_CERT_HAS_NOT_PERMITTED_NAME_CONSTRAINT;
			Trace.WriteLine("HasNotPermittedNameConstraint");

		}
		if ((sflags & X509ChainStatusFlags.HasExcludedNameConstraint) == X509ChainStatusFlags.HasExcludedNameConstraint)
		{
			errorFlags |= RM_CERT_HAS_EXCLUDED_NAME_CONSTRAINT;
			Trace.WriteLine("HasExcludedNameConstraint");

		}
		if ((sflags & X509ChainStatusFlags.CtlNotTimeValid) == X509ChainStatusFlags.CtlNotTimeValid)
		{
			errorFlags |= RM_CERT_CTL_NOT_TIME_VALID;
			Trace.WriteLine("CtlNotTimeValid");
		}
		if ((sflags & X509ChainStatusFlags.CtlNotSignatureValid) == X509ChainStatusFlags.CtlNotSignatureValid)
		{
			errorFlags |= RM_CERT_CTL_NOT_SIGNATURE_VALID;
			Trace.WriteLine("CtlNotSignatureValid");
		}
		if ((sflags & X509ChainStatusFlags.CtlNotValidForUsage) == X509ChainStatusFlags.CtlNotValidForUsage)
		{
			errorFlags |= RM_CERT_CTL_NOT_VALID_FOR_USAGE;
			Trace.WriteLine("CtlNotValidForUsage");
		}
		if ((sflags & X509ChainStatusFlags.OfflineRevocation) == X509ChainStatusFlags.OfflineRevocation)
		{
			errorFlags |= RM_CERT_OFFLINE_REVOCATION;
			Trace.WriteLine("OfflineRevocation");
		}
		if ((sflags & X509ChainStatusFlags.NoIssuanceChainPolicy) == X509ChainStatusFlags.NoIssuanceChainPolicy)
		{
			errorFlags |= RM_CERT_NO_ISSUANCE_CHAIN_POLICY;
			Trace.WriteLine("NoIssuanceChainPolicy");
		}

		// Overwrites any earlier value rather than accumulating across calls.
		m_validationFlag = errorFlags;
		return errorFlags;
	}

	/// <summary>
	/// Each constant is a distinct single bit, from 0x1 up to 0x200000, so any combination ORed
	/// together in _processValidationErrorFlag can be split back into its individual conditions.
	/// </summary>
	private const int RM_CERT_NOT_TIME_VALID = 0x4;
		private const int RM_CERT_UNTRUSTED_ROOT = 0x1;
		private const int RM_CERT_NOT_TIME_NESTED = 0x8;
		private const int RM_CERT_PARTIAL_CHAIN = 0x2;
		private const int RM_CERT_CTL_NOT_TIME_VALID = 0x20000;
		private const int RM_CERT_CTL_NOT_SIGNATURE_VALID = 0x40000;
		private const int RM_CERT_CTL_NOT_VALID_FOR_USAGE = 0x80000;
		private const int RM_CERT_CYCLIC = 0x100;
		private const int RM_CERT_INVALID_POLICY_CONSTRAINTS = 0x400;
		private const int RM_CERT_INVALID_BASIC_CONSTRAINTS = 0x800;
		private const int RM_CERT_INVALID_NAME_CONSTRAINTS = 0x1000;
		private const int RM_CERT_HAS_NOT_SUPPORTED_NAME_CONSTRAINT = 0x2000;
		private const int RM_CERT_HAS_NOT_DEFINED_NAME_CONSTRAINT = 0x4000;
		private const int RM_CERT_HAS_NOT_PERMITTED_NAME_CONSTRAINT = 0x8000;
		private const int RM_CERT_HAS_EXCLUDED_NAME_CONSTRAINT = 0x10000;
		private const int RM_CERT_INVALID_EXTENSION = 0x200;
		private const int RM_CERT_NO_ISSUANCE_CHAIN_POLICY = 0x200000;
		private const int RM_CERT_OFFLINE_REVOCATION = 0x100000;
		private const int RM_CERT_NOT_SIGNATURE_VALID = 0x20;
		private const int RM_CERT_NOT_VALID_FOR_USAGE = 0x40;
		private const int RM_CERT_REVOKED = 0x10;
		private const int RM_CERT_REVOCATION_STATUS_UNKNOWN = 0x80;
}
