using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class ManagedDigitalSignatureRef
{
	// Holds the copy of m_subjectName that GetSubjectName last handed out.
	private IntPtr m_subjectNameBuffer;

	// Sign every part of the package with the stored certificate, asking for one when none is stored
	unsafe private int SignAllParts(ZipPackage package, IntPtr parentHwnd, bool resign)
	{
		if (m_SigningCertificate == null)
		{
			int error = 0;
			if (CertSelect(&error, parentHwnd) == null)
			{
				return error;
			}
		}

		PackageDigitalSignatureManager manager = new PackageDigitalSignatureManager(package);
		if (resign)
		{
			Trace.WriteLine("Removing existing signatures");
			manager.RemoveAllSignatures();
		}

		List<Uri> parts = new List<Uri>();
		foreach (PackagePart part in package.GetParts())
		{
			parts.Add(part.Uri);
		}
		manager.Sign(parts, m_SigningCertificate);
		m_signatureValid = true;
		return 0;
	}

	// The subject name GetCertificate found; the pointer stays valid until the next call
	unsafe public Char* GetSubjectName()
	{
		Marshal.FreeHGlobal(m_subjectNameBuffer);
		m_subjectNameBuffer = Marshal.StringToHGlobalUni(m_subjectName);
		return (Char*)m_subjectNameBuffer.ToPointer();
	}

	// Unwrapping the signing domain's proxy asks the current domain for this assembly, which it
	// can't find by name when the host's folder isn't this library's
	public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
	{
		Assembly self = typeof(ManagedDigitalSignatureRef).Assembly;
		return new AssemblyName(args.Name).Name == self.GetName().Name ? self : null;
	}
}
