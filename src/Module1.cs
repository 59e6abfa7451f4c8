/*
 * Connects native callers to managed ribbon, quick-access bar, menu browser and digital-signature
 * objects. Most entry points take a pointer to a native struct whose fields hold GCHandle values
 * stored as integers. They rebuild the handle, check its Target, and forward the call, converting
 * each char* argument to a string. The Create helpers allocate with the imported new, run a
 * construct function, and free the block if construction throws. The signature functions create a
 * separate AppDomain, keep it and a proxy object in handles on the signature struct, and rebuild
 * both once when a call throws.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Policy;
using System.Security.Permissions;
using System.IO;
using DesignReviewCore;

internal unsafe partial class Module1 {

    /// <summary>
    /// Win32 index that makes SetWindowLongW replace a window's procedure; OnWindowPosChanged uses
    /// it to write back the value stored in m_dwRibbonTheme.
    /// </summary>
    const int GWL_WNDPROC = -4;

    [DllImport("msvcrt.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, EntryPoint="??3@YAXPAX@Z")] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void delete(void* pointer);

    /// <summary>
    /// Allocates size bytes of native memory; the Create helpers test the result for null before
    /// constructing into it.
    /// </summary>
    [DllImport("msvcrt.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, EntryPoint="??2@YAPAXI@Z")] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void* @new(uint size);

    /// <summary>
    /// Writes a 32-bit value into the window slot chosen by nIndex; the previous value it returns
    /// is ignored by the caller here.
    /// </summary>
    [DllImport("user32.dll", SetLastError=true, CallingConvention=CallingConvention.StdCall, EntryPoint="SetWindowLongW")] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int SetWindowLongW(HWND__* hWnd, int nIndex, int dwNewLong);

    /// <summary>
    /// Copies UTF-16 characters up to the first null terminator into a new managed string, so the
    /// result does not depend on the native buffer afterwards.
    /// </summary>
    internal static unsafe string WcharToString(char* value)
    {
        return new string(value);
    }

    /// <summary>
    /// Allocates a fixed 8-byte block and builds the bar in it, returning the result typed as the
    /// public bar interface; a failed allocation returns null without calling the construct
    /// function.
    /// </summary>
    internal static unsafe DesignReviewQATBar* CreateQATBar()
    {
        DesignReviewQATBarImpl* pImpl = (DesignReviewQATBarImpl*)@new(8u);
        bool constructed = false;
        DesignReviewQATBarImpl* result;
        try
        {
            if (pImpl != null)
            {
                result = ConstructQATBarImpl(pImpl);
            }
            else
            {
                result = null;
            }
            // This is reached only if ConstructQATBarImpl returns without throwing, so the finally
            // block frees the block only when construction fails; on success the caller owns it.
            constructed = true;
        }
        finally
        {
            // Runs on the exception path: the block is released and the exception keeps
            // propagating, so no partly built bar leaks.
            if (!constructed)
            {
                delete(pImpl);
            }
        }
        return (DesignReviewQATBar*)result;
    }

    /// <summary>
    /// qatBarBridge holds a GCHandle in integer form; FromIntPtr throws on a zero value, so the
    /// Target check only covers a handle whose object has been cleared.
    /// </summary>
    internal static unsafe void LoadDefaultContent(DesignReviewQATBarImpl* bar)
    {
        // Rebuilding the GCHandle from the stored integer does not allocate or free a handle; the
        // native struct keeps ownership of it.
        GCHandle barHandle = GCHandle.FromIntPtr(new IntPtr(bar->qatBarBridge));
        if (barHandle.Target != null)
        {
            ((DesignReviewQATBarBridge)barHandle.Target).LoadDefaultContent();
        }
    }

    /// <summary>
    /// The id is copied into a managed string before the call, so the bridge never holds the native
    /// pointer; enabled passes through unchanged.
    /// </summary>
    internal static unsafe void EnableCommand(DesignReviewQATBarImpl* bar, char* id, [MarshalAs(UnmanagedType.U1)] bool enabled)
    {
        GCHandle barHandle = GCHandle.FromIntPtr(new IntPtr(bar->qatBarBridge));
        if (barHandle.Target != null)
        {
            ((DesignReviewQATBarBridge)barHandle.Target).EnableCommand(new string(id), enabled);
        }
    }

    /// <summary>
    /// Same lookup as EnableCommand, forwarding the toggled state for the command named by id.
    /// </summary>
    internal static unsafe void ToggleCommand(DesignReviewQATBarImpl* bar, char* id, [MarshalAs(UnmanagedType.U1)] bool toggled)
    {
        GCHandle barHandle = GCHandle.FromIntPtr(new IntPtr(bar->qatBarBridge));
        if (barHandle.Target != null)
        {
            ((DesignReviewQATBarBridge)barHandle.Target).ToggleCommand(new string(id), toggled);
        }
    }

    /// <summary>
    /// Same lookup as EnableCommand, forwarding the visibility flag for the command named by id.
    /// </summary>
    internal static unsafe void ShowCommand(DesignReviewQATBarImpl* bar, char* id, [MarshalAs(UnmanagedType.U1)] bool visible)
    {
        GCHandle barHandle = GCHandle.FromIntPtr(new IntPtr(bar->qatBarBridge));
        if (barHandle.Target != null)
        {
            ((DesignReviewQATBarBridge)barHandle.Target).ShowCommand(new string(id), visible);
        }
    }

    /// <summary>
    /// Returns the bridge's own result when the handle has a target and false when it is empty, so
    /// a false result alone does not show which case happened.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool SetViewer(DesignReviewQATBarImpl* bar, IAdDwfViewer* viewer)
    {
        GCHandle barHandle = GCHandle.FromIntPtr(new IntPtr(bar->qatBarBridge));
        if (barHandle.Target != null)
        {
            // The viewer pointer is passed through as is and is not copied.
            return ((DesignReviewQATBarBridge)barHandle.Target).SetViewer(viewer);
        }
        return false;
    }

    /// <summary>
    /// Same allocate-construct-free-on-throw pattern as CreateQATBar, with the same fixed 8-byte
    /// block, here building the menu browser.
    /// </summary>
    internal static unsafe DesignReviewMenuBrowser* CreateMenuBrowser()
    {
        DesignReviewMenuBrowserImpl* pImpl = (DesignReviewMenuBrowserImpl*)@new(8u);
        bool constructed = false;
        DesignReviewMenuBrowserImpl* result;
        try
        {
            if (pImpl != null)
            {
                result = ConstructMenuBrowserImpl(pImpl);
            }
            else
            {
                result = null;
            }
            // Set only after ConstructMenuBrowserImpl returns, so an exception leaves it false and
            // the block is deleted in the finally block.
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(pImpl);
            }
        }
        return (DesignReviewMenuBrowser*)result;
    }

    /// <summary>
    /// Unlike the other menu-browser forwarders, this one casts Target and calls it without first
    /// testing for null.
    /// </summary>
    internal static unsafe void SetViewer(DesignReviewMenuBrowserImpl* browser, IAdDwfViewer* viewer)
    {
        GCHandle browserHandle = GCHandle.FromIntPtr(new IntPtr(browser->menuBrowserBridge));
        ((DesignReviewMenuBrowserBridge)browserHandle.Target).SetViewer(viewer);
    }

    /// <summary>
    /// Reads the menuBrowserBridge handle on the browser struct and forwards the item id as a
    /// copied string together with the enabled flag.
    /// </summary>
    internal static unsafe void EnableMenuItem(DesignReviewMenuBrowserImpl* browser, char* id, [MarshalAs(UnmanagedType.U1)] bool enabled)
    {
        GCHandle browserHandle = GCHandle.FromIntPtr(new IntPtr(browser->menuBrowserBridge));
        if (browserHandle.Target != null)
        {
            ((DesignReviewMenuBrowserBridge)browserHandle.Target).EnableMenuItem(new string(id), enabled);
        }
    }

    /// <summary>
    /// Same lookup as EnableMenuItem, forwarding the visibility flag for the item named by id.
    /// </summary>
    internal static unsafe void ShowMenuItem(DesignReviewMenuBrowserImpl* browser, char* id, [MarshalAs(UnmanagedType.U1)] bool visible)
    {
        GCHandle browserHandle = GCHandle.FromIntPtr(new IntPtr(browser->menuBrowserBridge));
        if (browserHandle.Target != null)
        {
            ((DesignReviewMenuBrowserBridge)browserHandle.Target).ShowMenuItem(new string(id), visible);
        }
    }

    /// <summary>
    /// Forwards only; any batching of AddRecentDocument calls between this and
    /// EndUpdateRecentDocument is handled by the bridge.
    /// </summary>
    internal static unsafe void BeginUpdateRecentDocument(DesignReviewMenuBrowserImpl* browser)
    {
        GCHandle browserHandle = GCHandle.FromIntPtr(new IntPtr(browser->menuBrowserBridge));
        if (browserHandle.Target != null)
        {
            ((DesignReviewMenuBrowserBridge)browserHandle.Target).BeginUpdateRecentDocument();
        }
    }

    /// <summary>
    /// The path is copied into a managed string, and isOpening is passed through unchanged to the
    /// bridge.
    /// </summary>
    internal static unsafe void AddRecentDocument(DesignReviewMenuBrowserImpl* browser, char* path, [MarshalAs(UnmanagedType.U1)] bool isOpening)
    {
        GCHandle browserHandle = GCHandle.FromIntPtr(new IntPtr(browser->menuBrowserBridge));
        if (browserHandle.Target != null)
        {
            ((DesignReviewMenuBrowserBridge)browserHandle.Target).AddRecentDocument(new string(path), isOpening);
        }
    }

    /// <summary>
    /// Ends the update started by BeginUpdateRecentDocument, which this code forwards without
    /// tracking whether a begin was made.
    /// </summary>
    internal static unsafe void EndUpdateRecentDocument(DesignReviewMenuBrowserImpl* browser)
    {
        GCHandle browserHandle = GCHandle.FromIntPtr(new IntPtr(browser->menuBrowserBridge));
        if (browserHandle.Target != null)
        {
            ((DesignReviewMenuBrowserBridge)browserHandle.Target).EndUpdateRecentDocument();
        }
    }

    /// <summary>
    /// Forwards to the bridge with no arguments; nothing happens if the handle target has been
    /// cleared.
    /// </summary>
    internal static unsafe void ShowAppButtonTooltip(DesignReviewMenuBrowserImpl* browser)
    {
        GCHandle browserHandle = GCHandle.FromIntPtr(new IntPtr(browser->menuBrowserBridge));
        if (browserHandle.Target != null)
        {
            ((DesignReviewMenuBrowserBridge)browserHandle.Target).ShowAppButtonTooltip();
        }
    }

    /// <summary>
    /// Counterpart of ShowAppButtonTooltip with the same lookup and null check.
    /// </summary>
    internal static unsafe void CloseAppButtonTooltip(DesignReviewMenuBrowserImpl* browser)
    {
        GCHandle browserHandle = GCHandle.FromIntPtr(new IntPtr(browser->menuBrowserBridge));
        if (browserHandle.Target != null)
        {
            ((DesignReviewMenuBrowserBridge)browserHandle.Target).CloseAppButtonTooltip();
        }
    }

    /// <summary>
    /// Returns the raw field; a nonzero value is what OnWindowPosChanged writes back as the window
    /// procedure, and zero means nothing is waiting to be restored.
    /// </summary>
    internal static unsafe int GetRibbonTheme(CDesignReviewRibbonHost* host)
    {
        return host->m_dwRibbonTheme;
    }

    /// <summary>
    /// Plain read of m_hWndPrev, which OnWindowPosChanged resets to null once it has restored the
    /// procedure.
    /// </summary>
    internal static unsafe HWND__* GetPrevWindow(CDesignReviewRibbonHost* host)
    {
        return host->m_hWndPrev;
    }

    /// <summary>
    /// Stores the window pointer as given; no window call is made and the pointer is not checked
    /// here.
    /// </summary>
    internal static unsafe void SetPrevWindow(CDesignReviewRibbonHost* host, HWND__* wnd)
    {
        host->m_hWndPrev = wnd;
    }

    /// <summary>
    /// Ignores the message, its parameters and bHandled, calls HandleHostNotification with the
    /// host, and always returns 0.
    /// </summary>
    internal static unsafe int OnHostNotification(CDesignReviewRibbonHost* host, uint uMsg, uint wParam, int lParam, int* bHandled)
    {
        HandleHostNotification(host);
        return 0;
    }

    /// <summary>
    /// Acts only when m_dwRibbonTheme is nonzero: the stored value is written back as the wrapper
    /// window's procedure, then both saved fields are cleared. With a stored value of 0 the call
    /// just returns 0, so repeated position changes after the first restore change nothing.
    /// </summary>
    internal static unsafe int OnWindowPosChanged(CDesignReviewRibbonHost* host, uint uMsg, uint wParam, int lParam, int* bHandled)
    {
        if (host->m_dwRibbonTheme != 0)
        {
            // Restore the Ribbon Handle WindowLong that may have been set (ATL windows class)
            GCHandle windowHandle = GCHandle.FromIntPtr(new IntPtr(host->wrapperWindow));
            // wrapperWindow must hold an HwndSource; its Handle gives the native window whose
            // procedure is replaced.
            IntPtr hwnd = ((HwndSource)windowHandle.Target).Handle;
            // The restore has to happen before the field is zeroed below, because the stored value
            // is the only copy of the procedure to put back.
            SetWindowLongW((HWND__*)hwnd.ToPointer(), GWL_WNDPROC, host->m_dwRibbonTheme);
            // restore default values
            host->m_dwRibbonTheme = 0;
            // Clearing m_hWndPrev as well means GetPrevWindow returns null after the restore.
            host->m_hWndPrev = null;
        }
        return 0;
    }

    internal static unsafe void ShowContextualTab(CDesignReviewRibbonHost* host, char* id, [MarshalAs(UnmanagedType.U1)] bool bShow)
    {
        // The ribbon forwarders from here down to SetActiveTab, except SetViewer, resolve drRibbon
        // the same way, copy each char* into a string, and skip the call when the target is null.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).ShowContextualTab(new string(id), bShow);
        }
    }

    internal static unsafe void ShowTab(CDesignReviewRibbonHost* host, char* id, [MarshalAs(UnmanagedType.U1)] bool bShow)
    {
        // The tab id is copied into a managed string and bShow is passed through unchanged.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).ShowTab(new string(id), bShow);
        }
    }

    internal static unsafe void EnableTab(CDesignReviewRibbonHost* host, char* id, [MarshalAs(UnmanagedType.U1)] bool bEnable)
    {
        // Forwards the tab id and the enable flag through the same drRibbon lookup.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).EnableTab(new string(id), bEnable);
        }
    }

    internal static unsafe void SetIsPanelEnabled(CDesignReviewRibbonHost* host, [MarshalAs(UnmanagedType.U1)] bool bEnabled)
    {
        // Forwards the flag with no id, so it is applied by the ribbon object as a whole.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).SetIsPanelEnabled(bEnabled);
        }
    }

    internal static unsafe void UpdateCommandState(CDesignReviewRibbonHost* host, int nCommandflag, char* id, [MarshalAs(UnmanagedType.U1)] bool bShow)
    {
        // nCommandflag is passed through unchanged; this code gives it no meaning of its own.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).UpdateCommandState(nCommandflag, new string(id), bShow);
        }
    }

    internal static unsafe void ProcessKey(CDesignReviewRibbonHost* host, tagMSG* pMsg)
    {
        // The message pointer is passed through, not copied, so it must stay valid for the
        // duration of the call.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).ProcessKey(pMsg);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsKeyTipsVisible(CDesignReviewRibbonHost* host)
    {
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        // An empty handle reports false, the same result a ribbon would give when key tips are
        // hidden.
        if (ribbonHandle.Target == null)
        {
            return false;
        }
        return ((DesignReviewRibbon)ribbonHandle.Target).IsKeyTipsVisible();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsRibbonGetFocus(CDesignReviewRibbonHost* host)
    {
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        // Returns false when the handle is empty, otherwise the ribbon's own answer.
        if (ribbonHandle.Target == null)
        {
            return false;
        }
        return ((DesignReviewRibbon)ribbonHandle.Target).IsRibbonGetFocus();
    }

    internal static unsafe void SetActiveRibbon(CDesignReviewRibbonHost* host)
    {
        // Forwards with no arguments through the same drRibbon lookup.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).SetActiveRibbon();
        }
    }

    internal static unsafe void UnpinPanels(CDesignReviewRibbonHost* host)
    {
        // Forwards with no arguments through the same drRibbon lookup.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).UnpinPanels();
        }
    }

    internal static unsafe void SetKeyTipsVisible(CDesignReviewRibbonHost* host, [MarshalAs(UnmanagedType.U1)] bool bVisible)
    {
        // Forwards the visibility flag unchanged.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).SetKeyTipsVisible(bVisible);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool DoesRibbonControlAcceptKeyboardInput(CDesignReviewRibbonHost* host)
    {
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        // Returns false when the handle is empty, so a missing ribbon is treated as not taking
        // keyboard input.
        if (ribbonHandle.Target == null)
        {
            return false;
        }
        return ((DesignReviewRibbon)ribbonHandle.Target).DoesRibbonControlAcceptKeyboardInput();
    }

    internal static unsafe void SetEmbeddedUI(CDesignReviewRibbonHost* host, int iUIMode)
    {
        // iUIMode is passed through as an int without range checks here.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).SetEmbeddedUI(iUIMode);
        }
    }

    internal static unsafe void SetCurrentTheme(CDesignReviewRibbonHost* host, int iTheme)
    {
        // iTheme is forwarded unchanged; this setter does not touch m_dwRibbonTheme, which holds a
        // separate value.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).SetCurrentTheme(iTheme);
        }
    }

    internal static unsafe void LoadRibbonState(CDesignReviewRibbonHost* host, char* pszFile)
    {
        // The file name is copied into a managed string; reading the file is left to the ribbon.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).LoadRibbonState(new string(pszFile));
        }
    }

    internal static unsafe void SaveRibbonState(CDesignReviewRibbonHost* host, char* pszFile)
    {
        // Mirror of LoadRibbonState, forwarding the same kind of file-name string for saving.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).SaveRibbonState(new string(pszFile));
        }
    }

    internal static unsafe void Load(CDesignReviewRibbonHost* host, char* pszFile)
    {
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            // A null pszFile selects the parameterless Load overload; any other pointer is
            // converted, so for example "a.xml" becomes Load("a.xml").
            if (pszFile == null)
            {
                ((DesignReviewRibbon)ribbonHandle.Target).Load();
            }
            else
            {
                ((DesignReviewRibbon)ribbonHandle.Target).Load(new string(pszFile));
            }
        }
    }

    internal static unsafe void LoadRibbonContent(CDesignReviewRibbonHost* host, char* ribbonContent)
    {
        // The content text is copied into a managed string before the ribbon parses or uses it.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).LoadRibbonContent(new string(ribbonContent));
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool SetViewer(CDesignReviewRibbonHost* host, ECompositeViewer* pIECompositeViewer)
    {
        // Stores the pointer on the host without passing it to the ribbon object, so the result is
        // true exactly when a non-null viewer was given; null clears the field and returns false.
        host->m_spCompositeViewer = pIECompositeViewer;
        return pIECompositeViewer != null;
    }

    internal static unsafe void AddWorkspaceItem(CDesignReviewRibbonHost* host, char* commandID, char* name, [MarshalAs(UnmanagedType.U1)] bool bCurrent)
    {
        // commandID and name are each copied into strings; bCurrent is forwarded unchanged.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).AddWorkspaceItem(new string(commandID), new string(name), bCurrent);
        }
    }

    internal static unsafe void RemoveWorkspaceItem(CDesignReviewRibbonHost* host, int workspaceIndex)
    {
        // workspaceIndex is not range-checked here; any bounds handling belongs to the ribbon.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).RemoveWorkspaceItem(workspaceIndex);
        }
    }

    internal static unsafe void ShowHelp(CDesignReviewRibbonHost* host, char* helpSource, char* helpTopic)
    {
        // Both the help source and the topic are copied; a null pointer for either is still
        // converted before the call.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).ShowHelp(new string(helpSource), new string(helpTopic));
        }
    }

    internal static unsafe void HostWindowMoved(CDesignReviewRibbonHost* host)
    {
        // Forwards with no arguments through the same drRibbon lookup.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).HostWindowMoved();
        }
    }

    internal static unsafe void AddAnimationItem(CDesignReviewRibbonHost* host, char* name, [MarshalAs(UnmanagedType.U1)] bool addSelectAnimationText)
    {
        // The item name is copied, and addSelectAnimationText is passed through as given.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).AddAnimationItem(new string(name), addSelectAnimationText);
        }
    }

    internal static unsafe void RemoveSelectAnimationText(CDesignReviewRibbonHost* host)
    {
        // Forwards with no arguments through the same drRibbon lookup.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).RemoveSelectAnimationText();
        }
    }

    internal static unsafe void ResetAnimationItems(CDesignReviewRibbonHost* host)
    {
        // Forwards with no arguments through the same drRibbon lookup.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).ResetAnimationItems();
        }
    }

    internal static unsafe void SetAnimationItemsCurSel(CDesignReviewRibbonHost* host, int currentSel)
    {
        // currentSel is passed through without checking it against the number of items.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).SetAnimationItemsCurSel(currentSel);
        }
    }

    internal static unsafe void UpdateUIValue(CDesignReviewRibbonHost* host, char* name, int value)
    {
        // name is copied into a string and value is passed through unchanged.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).UpdateUIValue(new string(name), value);
        }
    }

    internal static unsafe void AddMenuItem(CDesignReviewRibbonHost* host, char* parentId, char* id, char* text)
    {
        // All three ids and the text are copied into separate strings before the call.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).AddMenuItem(new string(parentId), new string(id), new string(text));
        }
    }

    internal static unsafe void RemoveMenuItems(CDesignReviewRibbonHost* host, char* id)
    {
        // Forwards the id as a copied string; removal is done by the ribbon.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).RemoveMenuItems(new string(id));
        }
    }

    internal static unsafe void RenameWorkspaceItem(CDesignReviewRibbonHost* host, int workspaceIndex, char* newName)
    {
        // Takes an index plus the new name; the index is not checked here.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).RenameWorkspaceItem(workspaceIndex, new string(newName));
        }
    }

    internal static unsafe void UpdateUIWithNoValue(CDesignReviewRibbonHost* host, char* id)
    {
        // Forwards only the copied id, with no value argument.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).UpdateUIWithNoValue(new string(id));
        }
    }

    internal static unsafe void UpdateWorkspaceListCurrent(CDesignReviewRibbonHost* host, int layoutIndex)
    {
        // layoutIndex is forwarded unchanged to the ribbon.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).UpdateWorkspaceListCurrent(layoutIndex);
        }
    }

    internal static unsafe void SetActiveTab(CDesignReviewRibbonHost* host, char* id)
    {
        // The tab id is copied into a managed string before the call.
        GCHandle ribbonHandle = GCHandle.FromIntPtr(new IntPtr(host->drRibbon));
        if (ribbonHandle.Target != null)
        {
            ((DesignReviewRibbon)ribbonHandle.Target).SetActiveTab(new string(id));
        }
    }

    /********************     Digital Signatures   **********************/

    internal static unsafe DigitalSignaturesInterop* Assign(DigitalSignaturesInterop* target, DigitalSignaturesInterop* source)
    {
        // Only the composite viewer pointer is copied; every other field of target keeps its
        // value, and target is returned so assignments can be chained.
        target->m_pIECompositeViewer = source->m_pIECompositeViewer;
        return target;
    }

    private static ManagedDigitalSignatureRef SignaturesRef(IntPtr handle)
    {
        // Turns a stored handle value back into the managed reference; an empty handle yields
        // null, which CertSelectAndStore tests for, while a zero value makes FromIntPtr throw.
        return (ManagedDigitalSignatureRef)GCHandle.FromIntPtr(handle).Target;
    }

    /// <summary>
    /// Builds a separate AppDomain for signing, stores it in appDomainHandle, subscribes the
    /// resolve handler, and creates a ManagedDigitalSignatureRef inside that domain. The resulting
    /// object is stored in digitalSignaturesRef and initialised with the title and message.
    /// Exceptions are traced and not rethrown, so callers learn of failure only through a null
    /// target or a later throw.
    /// </summary>
    internal static unsafe void ManageDigitalSignature(ManagedDigitalSignature* signature)
    {
        // The full assembly name is used twice: as evidence for the new domain and as the assembly
        // to load in CreateInstanceAndUnwrap.
        string assemblyName = Assembly.GetExecutingAssembly().FullName;
        Trace.WriteLine(assemblyName);

        // Starts from a copy of the current domain's evidence and adds this assembly and the
        // MyComputer zone.
        Evidence evidence = new Evidence(AppDomain.CurrentDomain.Evidence);
        evidence.AddAssembly(assemblyName);
        evidence.AddHost(new Zone(SecurityZone.MyComputer));

        AppDomainSetup setupInfo = new AppDomainSetup();
        setupInfo.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
        // The new domain probes the directory of this assembly as well as the current base
        // directory when loading assemblies.
        setupInfo.PrivateBinPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        // create our AppDomain
        AppDomain dsAppDomain = AppDomain.CreateDomain("new domain of digital signature", evidence, setupInfo);
        // appDomainHandle must already be allocated on the native side; only its target is
        // replaced, so a previous domain is not unloaded here.
        GCHandle appdomainHandle = GCHandle.FromIntPtr(new IntPtr(signature->appDomainHandle));
        appdomainHandle.Target = dsAppDomain;

        try
        {
            // The resolve handler is removed before it is added, so each re-manage after a failure
            // leaves one subscription to the current domain's AssemblyResolve.
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(ManagedDigitalSignatureRef.CurrentDomain_AssemblyResolve);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ManagedDigitalSignatureRef.CurrentDomain_AssemblyResolve);
        }
        catch (Exception all)
        {
            Trace.WriteLine("Exception: " + all.Message);
        }

        try
        {
            // Reads the domain back through the handle just set, which is the same object as
            // dsAppDomain.
            AppDomain domain = (AppDomain)GCHandle.FromIntPtr(new IntPtr(signature->appDomainHandle)).Target;
            // Loads the assembly by full name inside the new domain and creates the type there;
            // the returned object is used as the reference for all signing calls.
            object proxy = domain.CreateInstanceAndUnwrap(assemblyName, typeof(ManagedDigitalSignatureRef).FullName);

            if (proxy != null)
            {
                // Replaces the digitalSignaturesRef target, which is what SignPackage and
                // CertSelectAndStore read.
                GCHandle refHandle = GCHandle.FromIntPtr(new IntPtr(signature->digitalSignaturesRef));
                refHandle.Target = (ManagedDigitalSignatureRef)proxy;
                // title and msg are read from the struct at this point, so the values present at
                // creation are reused on every rebuild.
                SignaturesRef(new IntPtr(signature->digitalSignaturesRef)).Init(WcharToString(signature->m_title), WcharToString(signature->m_msg));
            }
        }
        catch (Exception all)
        {
            // A failure here can leave digitalSignaturesRef holding an earlier object or nothing
            // at all.
            Trace.WriteLine("Exception: " + all.Message);
        }
    }

    /// <summary>
    /// Unloads the domain held in appDomainHandle; neither handle is cleared, so both still point
    /// at the old objects until ManageDigitalSignature replaces them.
    /// </summary>
    internal static unsafe void UnmanageDigitalSignature(ManagedDigitalSignature* signature)
    {
        try
        {
            // AppDomain.Unload throws for a null domain; that case is traced by the catch like any
            // other failure.
            AppDomain.Unload((AppDomain)GCHandle.FromIntPtr(new IntPtr(signature->appDomainHandle)).Target);
        }
        catch (Exception all)
        {
            Trace.WriteLine("Exception: " + all.Message);
        }
    }

    /// <summary>
    /// Tries the signing call once; if it throws, the domain is rebuilt and the call is retried
    /// once. After each successful call the signature-valid flag from digitalSignaturesRef is
    /// copied to validationRef, so later validity queries see the new result.
    /// </summary>
    internal static unsafe int SignPackage(ManagedDigitalSignature* signature, char* zfilename, HWND__* parentHwnd, [MarshalAs(UnmanagedType.U1)] bool resign)
    {
        try
        {
            int retval = SignaturesRef(new IntPtr(signature->digitalSignaturesRef)).SignPackage(WcharToString(zfilename), new IntPtr(parentHwnd), resign);
            // This copy runs only after SignPackage returns without throwing, and the flag is read
            // after signing finishes.
            SignaturesRef(new IntPtr(signature->validationRef)).SetSignatureValid(SignaturesRef(new IntPtr(signature->digitalSignaturesRef)).GetSignatureValid());
            return retval;
        }
        catch (Exception all)
        {
            Trace.WriteLine("Exception: " + all.Message);
        }

        try
        {
            // try to unmanage then manage in case 
            // the AppDomain was unloaded before
            UnmanageDigitalSignature(signature);
            // The rebuild replaces only digitalSignaturesRef; validationRef is left as it is.
            ManageDigitalSignature(signature);

            int retval = SignaturesRef(new IntPtr(signature->digitalSignaturesRef)).SignPackage(WcharToString(zfilename), new IntPtr(parentHwnd), resign);
            SignaturesRef(new IntPtr(signature->validationRef)).SetSignatureValid(SignaturesRef(new IntPtr(signature->digitalSignaturesRef)).GetSignatureValid());
            return retval;
        }
        catch (Exception all)
        {
            Trace.WriteLine("Exception: " + all.Message);
        }

        // -4 is returned only when both the first attempt and the retry have thrown.
        return -4;
    }

    internal static unsafe int ValidatePackageSignature(ManagedDigitalSignature* signature, char* zfilename)
    {
        // Unlike the signing calls, the validation calls below have no try/catch or rebuild, so
        // exceptions reach the caller; the native file-name pointer is passed unconverted.
        return SignaturesRef(new IntPtr(signature->validationRef)).ValidatePackageSignature(zfilename);
    }

    internal static unsafe int DisplayExistingCertificate(ManagedDigitalSignature* signature, HWND__* parentHwnd)
    {
        // Uses validationRef; the window is wrapped as an IntPtr and passed on.
        return SignaturesRef(new IntPtr(signature->validationRef)).DisplayExistingCertificate(new IntPtr(parentHwnd));
    }

    internal static unsafe int DisplayPackageCertificate(ManagedDigitalSignature* signature, char* zfilename, HWND__* parentHwnd)
    {
        // The file name is passed as a raw pointer, as in ValidatePackageSignature.
        return SignaturesRef(new IntPtr(signature->validationRef)).DisplayPackageCertificate(zfilename, new IntPtr(parentHwnd));
    }

    internal static unsafe int GetCertificate(ManagedDigitalSignature* signature, char* zfilename)
    {
        // Passes the raw file-name pointer to validationRef and returns its int result unchanged.
        return SignaturesRef(new IntPtr(signature->validationRef)).GetCertificate(zfilename);
    }

    internal static unsafe char* GetSubjectName(ManagedDigitalSignature* signature)
    {
        // Returns the char* produced by the reference object; where that buffer lives and who
        // frees it is decided there.
        return SignaturesRef(new IntPtr(signature->validationRef)).GetSubjectName();
    }

    internal static unsafe int GetValidationFlag(ManagedDigitalSignature* signature)
    {
        // Returns the int flag from validationRef unchanged.
        return SignaturesRef(new IntPtr(signature->validationRef)).GetValidationFlag();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CheckCertificateExists(ManagedDigitalSignature* signature)
    {
        // Asks validationRef only; digitalSignaturesRef is not consulted.
        return SignaturesRef(new IntPtr(signature->validationRef)).CheckCertificateExists();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool GetSignatureValid(ManagedDigitalSignature* signature)
    {
        // Reads the flag that SignPackage copies into validationRef after each successful signing.
        return SignaturesRef(new IntPtr(signature->validationRef)).GetSignatureValid();
    }

    internal static unsafe int CertSelectAndStore(ManagedDigitalSignature* signature, HWND__* parentHwnd)
    {
        try
        {
            // An empty handle, from a failed or missing setup, causes a full setup before the
            // first attempt.
            if (SignaturesRef(new IntPtr(signature->digitalSignaturesRef)) == null)
            {
                ManageDigitalSignature(signature);
            }

            // The first attempt; if it throws, including after that setup, the code below unloads
            // and rebuilds the domain once.
            return SignaturesRef(new IntPtr(signature->digitalSignaturesRef)).CertSelectAndStore(new IntPtr(parentHwnd));
        }
        catch (Exception all)
        {
            Trace.WriteLine("Exception: " + all.Message);
        }

        try
        {
            // try to unmanage then manage in case 
            // the AppDomain was unloaded before
            UnmanageDigitalSignature(signature);
            ManageDigitalSignature(signature);

            // A single retry with the rebuilt domain; a second failure falls through to return -4.
            return SignaturesRef(new IntPtr(signature->digitalSignaturesRef)).CertSelectAndStore(new IntPtr(parentHwnd));
        }
        catch (Exception all)
        {
            Trace.WriteLine("Exception: " + all.Message);
        }

        // -4 marks that both attempts threw, matching SignPackage.
        return -4;
    }

    internal static unsafe IDesignReviewDigitalSignatures* CreateDigitalSignatures(char* title, char* msg)
    {
        // Unlike the bar and browser helpers, this one sizes the block from the struct type
        // itself.
        DigitalSignaturesInterop* pImpl = (DigitalSignaturesInterop*)@new((uint)sizeof(DigitalSignaturesInterop));
        bool constructed = false;
        DigitalSignaturesInterop* result;
        try
        {
            if (pImpl != null)
            {
                // title and msg pointers are handed to the construct function as given.
                result = ConstructDigitalSignaturesInterop(pImpl, title, msg);
            }
            else
            {
                result = null;
            }
            // Reached only after construction returns, so the finally block frees the block only
            // on the exception path.
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(pImpl);
            }
        }
        // The interop struct is returned typed as the public interface pointer that
        // DeleteDigitalSignatures later accepts.
        return (IDesignReviewDigitalSignatures*)result;
    }

    /// <summary>
    /// Expects a pointer from CreateDigitalSignatures, since it casts straight back to the interop
    /// struct; a null pointer is ignored.
    /// </summary>
    internal static unsafe void DeleteDigitalSignatures(IDesignReviewDigitalSignatures* iDigitalSignatures)
    {
        if (iDigitalSignatures != null)
        {
            // Destruction must come before delete, because the destructor still reads the block
            // that delete frees.
            DestructDigitalSignaturesInterop((DigitalSignaturesInterop*)iDigitalSignatures);
            delete(iDigitalSignatures);
        }
    }
}
