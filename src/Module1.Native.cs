using System;
using System.Runtime.InteropServices;
using DesignReviewCore;

// The functions of the native half that Module1 calls: the constructors of the objects that its
// factories allocate, their destructor, and the ribbon host's start.
internal unsafe partial class Module1 {

    private static unsafe void* NewHandle(object target)
    {
        // The handle keeps the target alive until it is freed; a null target makes an empty
        // handle whose target is set later.
        return GCHandle.ToIntPtr(GCHandle.Alloc(target)).ToPointer();
    }

    internal static unsafe DesignReviewQATBarImpl* ConstructQATBarImpl(DesignReviewQATBarImpl* bar)
    {
        bar->qatBarBridge = NewHandle(new DesignReviewQATBarBridge());
        return bar;
    }

    internal static unsafe DesignReviewMenuBrowserImpl* ConstructMenuBrowserImpl(DesignReviewMenuBrowserImpl* browser)
    {
        browser->menuBrowserBridge = NewHandle(new DesignReviewMenuBrowserBridge());
        return browser;
    }

    internal static unsafe CDesignReviewRibbonHost* CreateRibbonHost()
    {
        CDesignReviewRibbonHost* pImpl = (CDesignReviewRibbonHost*)@new((uint)sizeof(CDesignReviewRibbonHost));
        bool constructed = false;
        CDesignReviewRibbonHost* result;
        try
        {
            if (pImpl != null)
            {
                result = ConstructRibbonHost(pImpl);
            }
            else
            {
                result = null;
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(pImpl);
            }
        }
        return result;
    }

    internal static unsafe CDesignReviewRibbonHost* ConstructRibbonHost(CDesignReviewRibbonHost* host)
    {
        host->m_dwRibbonTheme = 0;
        host->m_hWndPrev = null;
        host->m_spCompositeViewer = null;
        // wrapperWindow holds the WPF HwndSource that shows the ribbon inside the host's window;
        // it is set by the window code, so it starts empty.
        host->wrapperWindow = NewHandle(null);
        host->drRibbon = NewHandle(new DesignReviewRibbon());
        return host;
    }

    internal static unsafe void HandleHostNotification(CDesignReviewRibbonHost* host)
    {
        // The host notifies the ribbon host when its window changes, so the ribbon is told as
        // when the host window moved.
        HostWindowMoved(host);
    }

    internal static unsafe DigitalSignaturesInterop* ConstructDigitalSignaturesInterop(DigitalSignaturesInterop* signatures, char* title, char* msg)
    {
        ManagedDigitalSignature* signature = &signatures->m_signature;
        signatures->m_pIECompositeViewer = null;
        signature->m_title = (char*)Marshal.StringToHGlobalUni(WcharToString(title)).ToPointer();
        signature->m_msg = (char*)Marshal.StringToHGlobalUni(WcharToString(msg)).ToPointer();
        // The signing domain and its reference start empty: CertSelectAndStore builds them on
        // first use. Validation runs in this domain.
        signature->appDomainHandle = NewHandle(null);
        signature->digitalSignaturesRef = NewHandle(null);
        signature->validationRef = NewHandle(new ManagedDigitalSignatureRef(title, msg));
        return signatures;
    }

    internal static unsafe void DestructDigitalSignaturesInterop(DigitalSignaturesInterop* signatures)
    {
        ManagedDigitalSignature* signature = &signatures->m_signature;
        UnmanageDigitalSignature(signature);
        SignaturesRef(new IntPtr(signature->validationRef)).Dispose();
        GCHandle.FromIntPtr(new IntPtr(signature->appDomainHandle)).Free();
        GCHandle.FromIntPtr(new IntPtr(signature->digitalSignaturesRef)).Free();
        GCHandle.FromIntPtr(new IntPtr(signature->validationRef)).Free();
        Marshal.FreeHGlobal(new IntPtr(signature->m_title));
        Marshal.FreeHGlobal(new IntPtr(signature->m_msg));
    }
}
