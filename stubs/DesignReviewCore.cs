// Stand-in for DesignReviewCore, the host's WPF UI assembly (ribbon, quick-access toolbar and
// application menu browser), which can't be had here. It shows no window: it has only the members
// Module1 calls, and each call changes state that the object exposes for the caller to read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace DesignReviewCore
{
    // A workspace or menu entry: its command id, the menu it hangs under, and its text.
    public class RibbonItem
    {
        public string Id;
        public string Parent;
        public string Text;
    }

    // The ribbon's state that SaveRibbonState writes to a file and LoadRibbonState reads back.
    public class RibbonState
    {
        public Dictionary<string, bool> TabsShown = new Dictionary<string, bool>();
        public Dictionary<string, bool> TabsEnabled = new Dictionary<string, bool>();
        public Dictionary<string, bool> ContextualTabs = new Dictionary<string, bool>();
        public string ActiveTab;
        // Keyed by "flag:id".
        public Dictionary<string, bool> CommandStates = new Dictionary<string, bool>();
        // A value of null is a control shown with no value.
        public Dictionary<string, int?> UIValues = new Dictionary<string, int?>();
        public List<RibbonItem> Workspaces = new List<RibbonItem>();
        public int CurrentWorkspace = -1;
        public List<string> AnimationItems = new List<string>();
        public int AnimationSelection = -1;
        public bool SelectAnimationText;
        public List<RibbonItem> MenuItems = new List<RibbonItem>();
        public int Theme;
        public int EmbeddedUIMode;
        public bool PanelsEnabled = true;
        public bool PanelsUnpinned;
    }

    internal class DesignReviewRibbon
    {
        // The content that Load() loads when no file is given.
        public const string DefaultContent = "<Ribbon />";

        const uint WM_KEYDOWN = 0x100;
        const uint WM_SYSKEYDOWN = 0x104;
        const uint VK_ESCAPE = 0x1B;
        const uint VK_MENU = 0x12;

        public RibbonState State = new RibbonState();
        public bool KeyTipsVisible;
        public bool Focused;
        public string HelpSource;
        public string HelpTopic;
        public int HostMoves;
        public string Content;

        public void ShowContextualTab(string id, bool bShow)
        {
            State.ContextualTabs[id] = bShow;
        }

        public void ShowTab(string id, bool bShow)
        {
            State.TabsShown[id] = bShow;
        }

        public void EnableTab(string id, bool bEnable)
        {
            State.TabsEnabled[id] = bEnable;
        }

        public void SetActiveTab(string id)
        {
            State.ActiveTab = id;
        }

        public void SetIsPanelEnabled(bool bEnabled)
        {
            State.PanelsEnabled = bEnabled;
        }

        public void UnpinPanels()
        {
            State.PanelsUnpinned = true;
        }

        public void UpdateCommandState(int nCommandflag, string id, bool bShow)
        {
            State.CommandStates[nCommandflag + ":" + id] = bShow;
        }

        public void UpdateUIValue(string name, int value)
        {
            State.UIValues[name] = value;
        }

        public void UpdateUIWithNoValue(string id)
        {
            State.UIValues[id] = null;
        }

        // Alt toggles the key tips; Esc hides them and hands the focus back to the host.
        internal unsafe void ProcessKey(tagMSG* pMsg)
        {
            if (pMsg->message != WM_KEYDOWN && pMsg->message != WM_SYSKEYDOWN)
            {
                return;
            }
            if (pMsg->wParam.ToUInt32() == VK_MENU)
            {
                KeyTipsVisible = !KeyTipsVisible;
            }
            else if (pMsg->wParam.ToUInt32() == VK_ESCAPE)
            {
                KeyTipsVisible = false;
                Focused = false;
            }
        }

        public bool IsKeyTipsVisible()
        {
            return KeyTipsVisible;
        }

        public void SetKeyTipsVisible(bool bVisible)
        {
            KeyTipsVisible = bVisible;
        }

        public bool IsRibbonGetFocus()
        {
            return Focused;
        }

        public void SetActiveRibbon()
        {
            Focused = true;
        }

        // While the key tips are shown, keys go to them rather than to a control.
        public bool DoesRibbonControlAcceptKeyboardInput()
        {
            return Focused && !KeyTipsVisible;
        }

        public void SetEmbeddedUI(int iUIMode)
        {
            State.EmbeddedUIMode = iUIMode;
        }

        public void SetCurrentTheme(int iTheme)
        {
            State.Theme = iTheme;
        }

        public void SaveRibbonState(string file)
        {
            using (XmlWriter writer = XmlWriter.Create(file, new XmlWriterSettings { Indent = true }))
            {
                new DataContractSerializer(typeof(RibbonState)).WriteObject(writer, State);
            }
        }

        public void LoadRibbonState(string file)
        {
            using (FileStream stream = File.OpenRead(file))
            {
                State = (RibbonState)new DataContractSerializer(typeof(RibbonState)).ReadObject(stream);
            }
        }

        public void Load()
        {
            Content = DefaultContent;
        }

        public void Load(string file)
        {
            Content = File.ReadAllText(file);
        }

        public void LoadRibbonContent(string ribbonContent)
        {
            Content = ribbonContent;
        }

        public void AddWorkspaceItem(string commandID, string name, bool bCurrent)
        {
            State.Workspaces.Add(new RibbonItem { Id = commandID, Text = name });
            if (bCurrent)
            {
                State.CurrentWorkspace = State.Workspaces.Count - 1;
            }
        }

        public void RemoveWorkspaceItem(int workspaceIndex)
        {
            State.Workspaces.RemoveAt(workspaceIndex);
            if (State.CurrentWorkspace == workspaceIndex)
            {
                State.CurrentWorkspace = -1;
            }
            else if (State.CurrentWorkspace > workspaceIndex)
            {
                State.CurrentWorkspace--;
            }
        }

        public void RenameWorkspaceItem(int workspaceIndex, string newName)
        {
            State.Workspaces[workspaceIndex].Text = newName;
        }

        public void UpdateWorkspaceListCurrent(int layoutIndex)
        {
            State.CurrentWorkspace = layoutIndex;
        }

        public void AddAnimationItem(string name, bool addSelectAnimationText)
        {
            State.AnimationItems.Add(name);
            State.SelectAnimationText |= addSelectAnimationText;
        }

        public void RemoveSelectAnimationText()
        {
            State.SelectAnimationText = false;
        }

        public void ResetAnimationItems()
        {
            State.AnimationItems.Clear();
            State.AnimationSelection = -1;
            State.SelectAnimationText = false;
        }

        public void SetAnimationItemsCurSel(int currentSel)
        {
            State.AnimationSelection = currentSel;
        }

        public void AddMenuItem(string parentId, string id, string text)
        {
            State.MenuItems.Add(new RibbonItem { Parent = parentId, Id = id, Text = text });
        }

        // Removes the items under the menu id.
        public void RemoveMenuItems(string id)
        {
            State.MenuItems.RemoveAll(item => item.Parent == id);
        }

        public void ShowHelp(string helpSource, string helpTopic)
        {
            HelpSource = helpSource;
            HelpTopic = helpTopic;
        }

        public void HostWindowMoved()
        {
            HostMoves++;
        }
    }

    internal class DesignReviewQATBarBridge
    {
        public bool DefaultContentLoaded;
        public Dictionary<string, bool> Enabled = new Dictionary<string, bool>();
        public Dictionary<string, bool> Toggled = new Dictionary<string, bool>();
        public Dictionary<string, bool> Visible = new Dictionary<string, bool>();
        public IntPtr Viewer;

        public void LoadDefaultContent()
        {
            DefaultContentLoaded = true;
        }

        public void EnableCommand(string id, bool enabled)
        {
            Enabled[id] = enabled;
        }

        public void ToggleCommand(string id, bool toggled)
        {
            Toggled[id] = toggled;
        }

        public void ShowCommand(string id, bool visible)
        {
            Visible[id] = visible;
        }

        internal unsafe bool SetViewer(IAdDwfViewer* viewer)
        {
            Viewer = new IntPtr(viewer);
            return viewer != null;
        }
    }

    internal class DesignReviewMenuBrowserBridge
    {
        public Dictionary<string, bool> Enabled = new Dictionary<string, bool>();
        public Dictionary<string, bool> Visible = new Dictionary<string, bool>();
        // The list shown; AddRecentDocument fills the next one until EndUpdateRecentDocument.
        public List<string> RecentDocuments = new List<string>();
        public string OpeningDocument;
        public bool TooltipVisible;
        public IntPtr Viewer;
        private List<string> m_nextRecentDocuments = new List<string>();

        internal unsafe void SetViewer(IAdDwfViewer* viewer)
        {
            Viewer = new IntPtr(viewer);
        }

        public void EnableMenuItem(string id, bool enabled)
        {
            Enabled[id] = enabled;
        }

        public void ShowMenuItem(string id, bool visible)
        {
            Visible[id] = visible;
        }

        public void BeginUpdateRecentDocument()
        {
            m_nextRecentDocuments = new List<string>();
        }

        public void AddRecentDocument(string path, bool isOpening)
        {
            m_nextRecentDocuments.Add(path);
            if (isOpening)
            {
                OpeningDocument = path;
            }
        }

        public void EndUpdateRecentDocument()
        {
            RecentDocuments = m_nextRecentDocuments;
        }

        public void ShowAppButtonTooltip()
        {
            TooltipVisible = true;
        }

        public void CloseAppButtonTooltip()
        {
            TooltipVisible = false;
        }
    }
}
