/*
 * Drives the ribbon host, quick-access toolbar and menu browser through Module1 pointers. Test
 * assertions read the managed state by turning the raw handles that the native structs hold back
 * into objects through GCHandle. Each test gets a new host from the field initializer, so no state
 * is shared between tests.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using DesignReviewCore;
using Xunit;

// The ribbon host, quick-access toolbar and menu browser, called through Module1 as the host does.
public unsafe class RibbonHostTests
{
    private readonly CDesignReviewRibbonHost* host = Module1.CreateRibbonHost();

    /// <summary>
    /// Treats the pointer as an IntPtr made from a GCHandle and casts its target to T; a target of
    /// another type throws InvalidCastException.
    /// </summary>
    private static T Target<T>(void* handle)
    {
        return (T)GCHandle.FromIntPtr(new IntPtr(handle)).Target;
    }

    private DesignReviewRibbon Ribbon
    {
        get { return Target<DesignReviewRibbon>(host->drRibbon); }
    }

    [Fact]
    public void QatBarForwardsCommandsAndViewer()
    {
        DesignReviewQATBarImpl* bar = (DesignReviewQATBarImpl*)Module1.CreateQATBar();
        DesignReviewQATBarBridge bridge = Target<DesignReviewQATBarBridge>(bar->qatBarBridge);
        Module1.LoadDefaultContent(bar);
        fixed (char* id = "Pan")
        {
            Module1.EnableCommand(bar, id, false);
            Module1.ToggleCommand(bar, id, true);
            Module1.ShowCommand(bar, id, true);
        }
        Assert.True(bridge.DefaultContentLoaded);
        Assert.False(bridge.Enabled["Pan"]);
        Assert.True(bridge.Toggled["Pan"] && bridge.Visible["Pan"]);
        // 0x1000 is only a marker address, compared with the bridge's Viewer afterwards; passing
        // null instead returns false.
        Assert.True(Module1.SetViewer(bar, (IAdDwfViewer*)0x1000));
        Assert.Equal(new IntPtr(0x1000), bridge.Viewer);
        Assert.False(Module1.SetViewer(bar, null));
    }

    [Fact]
    public void MenuBrowserRebuildsRecentDocuments()
    {
        DesignReviewMenuBrowserImpl* browser = (DesignReviewMenuBrowserImpl*)Module1.CreateMenuBrowser();
        DesignReviewMenuBrowserBridge bridge = Target<DesignReviewMenuBrowserBridge>(browser->menuBrowserBridge);
        fixed (char* id = "Print", first = "a.dwfx", second = "b.dwfx")
        {
            Module1.EnableMenuItem(browser, id, false);
            Module1.ShowMenuItem(browser, id, true);
            Module1.BeginUpdateRecentDocument(browser);
            Module1.AddRecentDocument(browser, first, false);
            Module1.AddRecentDocument(browser, second, true);
            // Items added between Begin and End are not yet shown.
            Assert.Empty(bridge.RecentDocuments);
            Module1.EndUpdateRecentDocument(browser);
            Module1.BeginUpdateRecentDocument(browser);
            // This second Begin/Add is never ended, so the list checked below is still the one
            // from the first update.
            Module1.AddRecentDocument(browser, first, false);
        }
        Assert.False(bridge.Enabled["Print"]);
        Assert.True(bridge.Visible["Print"]);
        Assert.Equal(new[] { "a.dwfx", "b.dwfx" }, bridge.RecentDocuments);
        // The document added with true becomes the opening document.
        Assert.Equal("b.dwfx", bridge.OpeningDocument);
        Module1.ShowAppButtonTooltip(browser);
        Assert.True(bridge.TooltipVisible);
        Module1.CloseAppButtonTooltip(browser);
        Assert.False(bridge.TooltipVisible);
        Module1.SetViewer(browser, (IAdDwfViewer*)0x2000);
        Assert.Equal(new IntPtr(0x2000), bridge.Viewer);
    }

    [Fact]
    public void TabsAreShownEnabledAndActivated()
    {
        fixed (char* home = "Home", markup = "Markup")
        {
            Module1.ShowTab(host, home, false);
            Module1.EnableTab(host, markup, false);
            Module1.ShowContextualTab(host, markup, true);
            Module1.SetActiveTab(host, markup);
        }
        Module1.SetIsPanelEnabled(host, false);
        Module1.UnpinPanels(host);
        // Reads a single snapshot of the state for all the assertions that follow.
        RibbonState state = Ribbon.State;
        Assert.False(state.TabsShown["Home"]);
        Assert.False(state.TabsEnabled["Markup"]);
        Assert.True(state.ContextualTabs["Markup"]);
        Assert.Equal("Markup", state.ActiveTab);
        Assert.False(state.PanelsEnabled);
        Assert.True(state.PanelsUnpinned);
    }

    [Fact]
    public void CommandStatesAndUIValuesAreKept()
    {
        fixed (char* pan = "Pan", zoom = "Zoom")
        {
            // The state is keyed as "{state}:{id}", so state 2 and "Pan" give "2:Pan".
            Module1.UpdateCommandState(host, 2, pan, true);
            Module1.UpdateUIValue(host, zoom, 150);
            Assert.Equal(150, Ribbon.State.UIValues["Zoom"]);
            // Clears the value, so UIValues holds null for Zoom rather than 150.
            Module1.UpdateUIWithNoValue(host, zoom);
        }
        Assert.True(Ribbon.State.CommandStates["2:Pan"]);
        Assert.Null(Ribbon.State.UIValues["Zoom"]);
    }

    [Fact]
    public void AltTogglesKeyTipsAndEscapeHidesThem()
    {
        // Win32 messages: 0x104 is WM_SYSKEYDOWN with virtual key 0x12 (Alt), and 0x100 is
        // WM_KEYDOWN with 0x1B (Escape).
        tagMSG alt = new tagMSG { message = 0x104, wParam = new UIntPtr(0x12) };
        tagMSG escape = new tagMSG { message = 0x100, wParam = new UIntPtr(0x1B) };
        Module1.SetActiveRibbon(host);
        Assert.True(Module1.IsRibbonGetFocus(host));
        Assert.True(Module1.DoesRibbonControlAcceptKeyboardInput(host));
        // The first Alt shows key tips and stops the ribbon from accepting keyboard input; the
        // second Alt hides them again.
        Module1.ProcessKey(host, &alt);
        Assert.True(Module1.IsKeyTipsVisible(host));
        Assert.False(Module1.DoesRibbonControlAcceptKeyboardInput(host));
        Module1.ProcessKey(host, &alt);
        Assert.False(Module1.IsKeyTipsVisible(host));
        Module1.SetKeyTipsVisible(host, true);
        // Escape hides the key tips that were shown directly and also takes focus away from the
        // ribbon.
        Module1.ProcessKey(host, &escape);
        Assert.False(Module1.IsKeyTipsVisible(host));
        Assert.False(Module1.IsRibbonGetFocus(host));
    }

    [Fact]
    public void WorkspacesFollowTheirCurrentItem()
    {
        fixed (char* id = "Layout", a = "A", b = "B", c = "C")
        {
            Module1.AddWorkspaceItem(host, id, a, false);
            Module1.AddWorkspaceItem(host, id, b, false);
            Module1.AddWorkspaceItem(host, id, c, true);
            // A, B, C with C current at index 2; removing index 0 leaves B, C, and the current
            // index shifts to 1 so it stays on C.
            Module1.RemoveWorkspaceItem(host, 0);
            Assert.Equal(1, Ribbon.State.CurrentWorkspace);
            // Renaming index 0 turns B into A, so the list becomes A, C.
            Module1.RenameWorkspaceItem(host, 0, a);
            Module1.UpdateWorkspaceListCurrent(host, 0);
        }
        Assert.Equal(new[] { "A", "C" }, Ribbon.State.Workspaces.ConvertAll(item => item.Text));
        Assert.Equal(0, Ribbon.State.CurrentWorkspace);
        // Removing the current item leaves no current workspace, which is shown as -1.
        Module1.RemoveWorkspaceItem(host, 0);
        Assert.Equal(-1, Ribbon.State.CurrentWorkspace);
    }

    [Fact]
    public void AnimationItemsAndSelectText()
    {
        fixed (char* walk = "Walk", fly = "Fly")
        {
            Module1.AddAnimationItem(host, walk, true);
            Module1.AddAnimationItem(host, fly, false);
        }
        // Selecting an item sets SelectAnimationText, which RemoveSelectAnimationText clears.
        Module1.SetAnimationItemsCurSel(host, 1);
        Assert.True(Ribbon.State.SelectAnimationText);
        Assert.Equal(new[] { "Walk", "Fly" }, Ribbon.State.AnimationItems);
        Assert.Equal(1, Ribbon.State.AnimationSelection);
        Module1.RemoveSelectAnimationText(host);
        Assert.False(Ribbon.State.SelectAnimationText);
        // Reset empties the list and sets the selection back to -1.
        Module1.ResetAnimationItems(host);
        Assert.Empty(Ribbon.State.AnimationItems);
        Assert.Equal(-1, Ribbon.State.AnimationSelection);
    }

    [Fact]
    public void MenuItemsAreRemovedByTheirParent()
    {
        fixed (char* views = "Views", sheets = "Sheets", top = "Top", one = "Sheet1")
        {
            Module1.AddMenuItem(host, views, top, top);
            Module1.AddMenuItem(host, sheets, one, one);
            // Removes only the items whose parent is "Views", which leaves the single Sheets item.
            Module1.RemoveMenuItems(host, views);
        }
        RibbonItem item = Assert.Single(Ribbon.State.MenuItems);
        Assert.Equal("Sheets", item.Parent);
        Assert.Equal("Sheet1", item.Id);
    }

    [Fact]
    public void SavedStateIsLoadedBack()
    {
        // GetTempFileName creates an empty file, which SaveRibbonState then writes into.
        string file = Path.GetTempFileName();
        fixed (char* path = file, home = "Home")
        {
            Module1.SetActiveTab(host, home);
            Module1.UpdateUIValue(host, home, 3);
            Module1.SetCurrentTheme(host, 2);
            Module1.SetEmbeddedUI(host, 1);
            Module1.SaveRibbonState(host, path);
            // A second host reads the file, so the values shown come from the file and not from
            // shared memory.
            CDesignReviewRibbonHost* other = Module1.CreateRibbonHost();
            Module1.LoadRibbonState(other, path);
            RibbonState state = Target<DesignReviewRibbon>(other->drRibbon).State;
            Assert.Equal("Home", state.ActiveTab);
            Assert.Equal(3, state.UIValues["Home"]);
            Assert.Equal(2, state.Theme);
            Assert.Equal(1, state.EmbeddedUIMode);
        }
        File.Delete(file);
    }

    [Fact]
    public void LoadTakesTheFileOrTheDefault()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "<Ribbon><Tab Id=\"Home\" /></Ribbon>");
        // A null path loads DefaultContent instead of reading a file.
        Module1.Load(host, null);
        Assert.Equal(DesignReviewRibbon.DefaultContent, Ribbon.Content);
        fixed (char* path = file, content = "<Ribbon />")
        {
            Module1.Load(host, path);
            Assert.Equal("<Ribbon><Tab Id=\"Home\" /></Ribbon>", Ribbon.Content);
            // Takes the XML text itself rather than a path.
            Module1.LoadRibbonContent(host, content);
        }
        Assert.Equal("<Ribbon />", Ribbon.Content);
        File.Delete(file);
    }

    [Fact]
    public void HostNotificationAndMoveReachTheRibbon()
    {
        // 0x400 is WM_USER. The test expects a count of two after one notification and one
        // HostWindowMoved call, so each of the two is counted as a move.
        Module1.OnHostNotification(host, 0x400, 0, 0, null);
        Module1.HostWindowMoved(host);
        Assert.Equal(2, Ribbon.HostMoves);
    }
}
