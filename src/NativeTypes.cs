using System;

// The native types of the host and of the native half of this library, as Module1 sees them.
// A field that holds a managed object holds a GCHandle, read back with new IntPtr(field).

internal struct HWND__
{
    public int unused;
}

internal struct tagPOINT
{
    public int x;
    public int y;
}

// The Win32 MSG layout, as the host's message loop hands it to ProcessKey.
internal unsafe struct tagMSG
{
    public HWND__* hwnd;
    public uint message;
    public UIntPtr wParam;
    public IntPtr lParam;
    public uint time;
    public tagPOINT pt;
}

// The host's viewer objects; only ever passed on by pointer.
internal struct IAdDwfViewer
{
}

internal struct ECompositeViewer
{
}

// What the host receives from the factories; each is the Impl struct below it.
internal struct DesignReviewQATBar
{
}

internal struct DesignReviewMenuBrowser
{
}

internal struct IDesignReviewDigitalSignatures
{
}

internal unsafe struct DesignReviewQATBarImpl
{
    public void* qatBarBridge;
}

internal unsafe struct DesignReviewMenuBrowserImpl
{
    public void* menuBrowserBridge;
}

internal unsafe struct CDesignReviewRibbonHost
{
    public int m_dwRibbonTheme;
    public HWND__* m_hWndPrev;
    public void* wrapperWindow;
    public void* drRibbon;
    public ECompositeViewer* m_spCompositeViewer;
}

internal unsafe struct ManagedDigitalSignature
{
    public void* appDomainHandle;
    public void* digitalSignaturesRef;
    public void* validationRef;
    // Copies of the dialog's title and message, owned by this struct.
    public char* m_title;
    public char* m_msg;
}

internal unsafe struct DigitalSignaturesInterop
{
    public ECompositeViewer* m_pIECompositeViewer;
    // The host reaches the signature calls through &m_signature.
    public ManagedDigitalSignature m_signature;
}
