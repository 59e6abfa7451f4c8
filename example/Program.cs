/*
 * Runs one of two jobs chosen by the arguments, calling Module1 in the order the native host
 * would. The sign or check job gets a signature object from Module1, takes the address of the
 * ManagedDigitalSignature embedded in it, and runs the signing or checking calls on the package's
 * full path. It prints each result and then deletes the object. The ui job creates the ribbon
 * host, quick-access bar and menu browser and drives each with the given tab and command ids,
 * sending the ribbon state through a temporary file. It then reads the managed objects behind the
 * GCHandles in the native structs to print what those calls left.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DesignReviewCore;

// Does the native viewer host's part and no more: it calls Module1's entry points as the host
// does, so that each job can be run from its start.
internal static unsafe class Program
{
    private const string Usage = "usage: ViewerInterop.Example.exe sign PACKAGE | check PACKAGE | ui TAB COMMAND DOCUMENT...";

    /// <summary>
    /// Returns 0 after a job and 2 with the usage text otherwise: "check a.dwfx" has two arguments
    /// and runs Signatures, while "ui Home Open" has only three and gets exit code 2, since the ui
    /// job needs at least one DOCUMENT.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length == 2 && (args[0] == "sign" || args[0] == "check"))
        {
            Signatures(args[0], args[1]);
            return 0;
        }
        if (args.Length >= 4 && args[0] == "ui")
        {
            Ui(args[1], args[2], args.Skip(3).ToArray());
            return 0;
        }
        Console.Error.WriteLine(Usage);
        return 2;
    }

    private static void Signatures(string job, string package)
    {
        IDesignReviewDigitalSignatures* signatures;
        // The fixed pointers are valid only inside this block, so CreateDigitalSignatures must be
        // called here.
        fixed (char* title = "Sign package", msg = "Choose the certificate to sign the package with")
        {
            signatures = Module1.CreateDigitalSignatures(title, msg);
        }
        // This treats the factory's object as a DigitalSignaturesInterop. The resulting pointer
        // points into that object, so it must not be used after DeleteDigitalSignatures below.
        ManagedDigitalSignature* signature = &((DigitalSignaturesInterop*)signatures)->m_signature;
        // GetFullPath resolves a relative PACKAGE against the current directory, so every call
        // below gets the same absolute path.
        fixed (char* path = Path.GetFullPath(package))
        {
            if (job == "sign")
            {
                // A certificate is selected and stored before SignPackage runs, so that the
                // signing call has one to use.
                Console.WriteLine("CertSelectAndStore: " + Module1.CertSelectAndStore(signature, null));
                Console.WriteLine("SignPackage: " + Module1.SignPackage(signature, path, null, false));
            }
            else
            {
                Console.WriteLine("ValidatePackageSignature: " + Module1.ValidatePackageSignature(signature, path));
                // GetCertificate runs before the getters below, which report what the validation
                // and certificate lookup found.
                Console.WriteLine("GetCertificate: " + Module1.GetCertificate(signature, path));
                Console.WriteLine("GetSubjectName: " + Module1.WcharToString(Module1.GetSubjectName(signature)));
                Console.WriteLine("GetValidationFlag: 0x" + Module1.GetValidationFlag(signature).ToString("X"));
                Console.WriteLine("CheckCertificateExists: " + Module1.CheckCertificateExists(signature));
                Console.WriteLine("GetSignatureValid: " + Module1.GetSignatureValid(signature));
                Console.WriteLine("DisplayPackageCertificate: " + Module1.DisplayPackageCertificate(signature, path, null));
            }
        }
        Module1.DeleteDigitalSignatures(signatures);
    }

    /// <summary>
    /// Turns a pointer holding a GCHandle back into its target. A handle made with no target gives
    /// null, and a target of another type makes the cast throw InvalidCastException.
    /// </summary>
    private static T Target<T>(void* handle)
    {
        return (T)GCHandle.FromIntPtr(new IntPtr(handle)).Target;
    }

    private static void Ui(string tab, string command, string[] documents)
    {
        CDesignReviewRibbonHost* host = Module1.CreateRibbonHost();
        // The factories hand out the host-facing types, which are really the Impl structs; the
        // casts reach their bridge handle fields.
        DesignReviewQATBarImpl* bar = (DesignReviewQATBarImpl*)Module1.CreateQATBar();
        DesignReviewMenuBrowserImpl* browser = (DesignReviewMenuBrowserImpl*)Module1.CreateMenuBrowser();
        // Alt pressed: WM_SYSKEYDOWN with VK_MENU.
        tagMSG alt = new tagMSG { message = 0x104, wParam = new UIntPtr(0x12) };
        // GetTempFileName creates an empty file, which SaveRibbonState then overwrites.
        string stateFile = Path.GetTempFileName();
        // Every call that takes the tab or command id or the state file name must stay inside this
        // block, where the pointers are pinned.
        fixed (char* tabId = tab, commandId = command, file = stateFile)
        {
            Module1.Load(host, null);
            Module1.ShowTab(host, tabId, true);
            Module1.EnableTab(host, tabId, true);
            Module1.SetActiveTab(host, tabId);
            Module1.UpdateCommandState(host, 1, commandId, true);
            Module1.UpdateUIValue(host, commandId, 100);
            // The ribbon gets the focus before the Alt key, which, with the DesignReviewCore in
            // this program, turns the key tips from hidden to shown.
            Module1.SetActiveRibbon(host);
            Module1.ProcessKey(host, &alt);
            Module1.AddWorkspaceItem(host, commandId, tabId, true);
            Module1.AddAnimationItem(host, commandId, true);
            Module1.SetAnimationItemsCurSel(host, 0);
            // The tab id is the parent here, and the command id serves as both the item id and its
            // text.
            Module1.AddMenuItem(host, tabId, commandId, commandId);
            Module1.OnHostNotification(host, 0, 0, 0, null);
            // Saving and then loading replaces the ribbon's state with the copy read from the
            // file, and that file's text is printed below.
            Module1.SaveRibbonState(host, file);
            Module1.LoadRibbonState(host, file);

            Module1.LoadDefaultContent(bar);
            Module1.EnableCommand(bar, commandId, true);
            Module1.ToggleCommand(bar, commandId, true);
            Module1.ShowCommand(bar, commandId, true);

            Module1.EnableMenuItem(browser, commandId, true);
            Module1.ShowMenuItem(browser, commandId, true);
            Module1.ShowAppButtonTooltip(browser);
        }
        // The recent documents are pinned one at a time. Between Begin and End they are collected
        // as a new list, so "ui Home Open a.dwf b.dwf" prints "recent documents a.dwf, b.dwf" in
        // argument order.
        Module1.BeginUpdateRecentDocument(browser);
        foreach (string document in documents)
        {
            fixed (char* path = document)
            {
                Module1.AddRecentDocument(browser, path, false);
            }
        }
        Module1.EndUpdateRecentDocument(browser);

        DesignReviewRibbon ribbon = Target<DesignReviewRibbon>(host->drRibbon);
        DesignReviewQATBarBridge qat = Target<DesignReviewQATBarBridge>(bar->qatBarBridge);
        DesignReviewMenuBrowserBridge menu = Target<DesignReviewMenuBrowserBridge>(browser->menuBrowserBridge);
        Console.WriteLine("Ribbon state, saved and loaded back:");
        Console.WriteLine(File.ReadAllText(stateFile));
        Console.WriteLine("Ribbon: content " + ribbon.Content + ", key tips shown " + ribbon.KeyTipsVisible + ", focused " + ribbon.Focused + ", host notifications " + ribbon.HostMoves);
        // These lookups use the same command string passed to the bar and browser calls above. If
        // the id arrived changed, the indexers would throw KeyNotFoundException.
        Console.WriteLine("QAT bar: default content " + qat.DefaultContentLoaded + ", " + command + " enabled " + qat.Enabled[command] + ", toggled " + qat.Toggled[command] + ", shown " + qat.Visible[command]);
        Console.WriteLine("Menu browser: " + command + " enabled " + menu.Enabled[command] + ", shown " + menu.Visible[command] + ", tooltip shown " + menu.TooltipVisible + ", recent documents " + string.Join(", ", menu.RecentDocuments));
        File.Delete(stateFile);
    }
}
