// Stand-in for Add-in Express, namespace AddinExpress.MSO (not available here): the add-in module, property pages,
// Outlook application events, command bars and ribbon components. It raises nothing by itself: the stand-in host
// finds the components through the module's container and calls the Raise*/Query*/Do* methods below.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Office = Microsoft.Office.Core;

namespace AddinExpress.MSO
{
    public enum ADXOfficeHostApp { ohaNone, ohaOutlook }
    public enum ADXRibbons { msrOutlookExplorer }
    public enum ADXMsoButtonStyle { msoButtonIconAndCaption }

    // Bit n stands for Outlook's OlItemType n (1 << (int)OlItemType), as in AddinExpress.OL.ADXOlExplorerItemTypes.
    [Flags]
    public enum ADXOlExplorerItemTypes { olAppointmentItem = 1 << 1, olContactItem = 1 << 2, olTaskItem = 1 << 3 }

    public interface IRibbonUI { void Invalidate(); void InvalidateControl(string controlId); }

    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);
    public delegate void ADXRibbonBeforeLoad_EventHandler(object sender, ADXRibbonBeforeLoadEventArgs e);
    public delegate void ADXRibbonLoaded_EventHandler(object sender, IRibbonUI ribbon);
    public delegate void ADXDirty_EventHandler(object sender, ADXDirtyEventArgs e);
    public delegate void ADXOlExplorer_EventHandler(object sender, object explorer);
    public delegate void ADXOlNamespaceOptionPages_EventHandler(object sender, object pages, object folder);
    public delegate void ADXOlNamespaceBeforeOptionPageAdd_EventHandler(object sender, object folder, ADXOptionPageAddEventArgs e);
    public delegate void ADXOlContextMenu_EventHandler(object sender, object commandBar, object target);
    public delegate void ADXClick_EventHandler(object sender);

    public class ADXRibbonBeforeLoadEventArgs : EventArgs
    {
        public ADXRibbonBeforeLoadEventArgs(string ribbonId, string xml) { RibbonId = ribbonId; Xml = xml; }
        public string RibbonId { get; }
        public string Xml { get; set; }
    }

    public class ADXDirtyEventArgs : EventArgs
    {
        public bool Dirty { get; set; }
    }

    public class ADXOptionPageAddEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class ADXAddinModule : Component
    {
        IContainer container;

        public object HostApplication { get; set; }
        public string AddinName { get; set; }
        public string PageTitle { get; set; }
        public string PageType { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }
        public List<ADXOlFolderPage> FolderPages { get; } = new List<ADXOlFolderPage>();

        public event ADXEvents_EventHandler AddinInitialize;
        public event ADXRibbonBeforeLoad_EventHandler OnRibbonBeforeLoad;
        public event ADXRibbonLoaded_EventHandler OnRibbonLoaded;

        public virtual IContainer GetContainer() => container ?? (container = new Container());

        /// <summary>
        /// Both bodies are empty in this stub, so nothing is registered or unregistered. The
        /// library's methods register and unregister the add-in with Office.
        /// </summary>
        public static void ADXRegister(Type t) { }
        public static void ADXUnregister(Type t) { }

        public void RaiseAddinInitialize() => AddinInitialize?.Invoke(this, EventArgs.Empty);

        public string RaiseRibbonBeforeLoad(string ribbonId)
        {
            // The handlers start from an empty Xml here. In Add-in Express, OnRibbonBeforeLoad
            // receives the ribbon XML built from the ribbon components, which handlers may then
            // change.
            var e = new ADXRibbonBeforeLoadEventArgs(ribbonId, "");
            OnRibbonBeforeLoad?.Invoke(this, e);
            return e.Xml;
        }

        public void RaiseRibbonLoaded(IRibbonUI ribbon) => OnRibbonLoaded?.Invoke(this, ribbon);
    }

    public class ADXOlPropertyPage : UserControl
    {
        public event ADXDirty_EventHandler Dirty;
        public event EventHandler Apply;
        public event EventHandler StatusChanged;

        protected void OnStatusChange() => StatusChanged?.Invoke(this, EventArgs.Empty);

        public bool QueryDirty()
        {
            var e = new ADXDirtyEventArgs();
            Dirty?.Invoke(this, e);
            return e.Dirty;
        }

        public void DoApply() => Apply?.Invoke(this, EventArgs.Empty);
    }

    public class ADXOlFolderPage : Component
    {
        public ADXOlFolderPage(IContainer c) { c.Add(this); }
        public ADXOlExplorerItemTypes ItemTypes { get; set; }
        public ADXOlPropertyPage PageControl { get; set; }
        public string PageTitle { get; set; }
        public string PageType { get; set; }
    }

    public class ADXOutlookAppEvents : Component
    {
        public ADXOutlookAppEvents(IContainer c) { c.Add(this); }

        public event ADXOlExplorer_EventHandler ExplorerFolderSwitch;
        public event ADXOlNamespaceOptionPages_EventHandler NamespaceOptionPagesAdd;
        public event ADXOlNamespaceBeforeOptionPageAdd_EventHandler NamespaceBeforeOptionPageAdd;
        public event ADXOlContextMenu_EventHandler FolderContextMenuDisplay;
        public event ADXOlContextMenu_EventHandler ItemContextMenuDisplay;

        public void RaiseExplorerFolderSwitch(object explorer) => ExplorerFolderSwitch?.Invoke(this, explorer);
        public void RaiseNamespaceOptionPagesAdd(object pages, object folder) => NamespaceOptionPagesAdd?.Invoke(this, pages, folder);

        // Returns true when a handler cancelled the page.
        public bool RaiseNamespaceBeforeOptionPageAdd(object folder)
        {
            var e = new ADXOptionPageAddEventArgs();
            NamespaceBeforeOptionPageAdd?.Invoke(this, folder, e);
            return e.Cancel;
        }

        public void RaiseFolderContextMenuDisplay(object commandBar, object folder) => FolderContextMenuDisplay?.Invoke(this, commandBar, folder);
        public void RaiseItemContextMenuDisplay(object commandBar, object selection) => ItemContextMenuDisplay?.Invoke(this, commandBar, selection);
    }

    // Command bars: a wrapper over an Office CommandBar (CommandBarObj) and the ADX controls added to it.
    public class ADXCommandBar : Component
    {
        public ADXCommandBar() { Controls = new ControlList(this); }

        public object CommandBarObj { get; set; }
        public string CommandBarName { get; set; }
        public string CommandBarTag { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }
        public bool Temporary { get; set; }
        public int UpdateCounter { get; set; }
        public ControlList Controls { get; }
        bool disposed;

        protected override void Dispose(bool disposing)
        {
            if (disposing) Controls.Clear();
            disposed = true;
            base.Dispose(disposing);
        }

        public class ControlList
        {
            readonly ADXCommandBar bar;
            readonly List<ADXCommandBarControl> list = new List<ADXCommandBarControl>();
            internal ControlList(ADXCommandBar bar) { this.bar = bar; }

            // Null when the bar is disposed or already holds the control.
            public ADXCommandBarControl Add(ADXCommandBarControl control)
            {
                if (bar.disposed || list.Contains(control)) return null;
                list.Add(control);
                return control;
            }

            // Unbinds every button from its Office control, so a cleared menu runs no Click any more.
            public void Clear()
            {
                foreach (var c in list) (c as ADXCommandBarButton)?.Unbind();
                list.Clear();
            }
        }
    }

    public class ADXContextMenu : ADXCommandBar
    {
        public ADXContextMenu(IContainer c) { c.Add(this); }
    }

    public class ADXCommandBarControl : Component
    {
        public ADXCommandBarControl() { }
        public ADXCommandBarControl(IContainer c) { c.Add(this); }
        public string ControlTag { get; set; }
        public bool Temporary { get; set; }
    }

    public class ADXCommandBarButton : ADXCommandBarControl
    {
        Office.CommandBarControl bound;

        public string Caption { get; set; }
        public ADXMsoButtonStyle Style { get; set; }
        public int Before { get; set; }
        public bool BeginGroup { get; set; }
        public ImageList ImageList { get; set; }
        public int Image { get; set; } = -1;
        public object ControlObj { get; set; }

        public event ADXClick_EventHandler Click;

        // Copies the button's settings into the Office control in ControlObj; executing that control raises Click.
        public void UpdateControlObj(ADXAddinModule module)
        {
            Unbind();
            var ctl = ControlObj as Office.CommandBarControl;
            if (ctl == null) return;
            ctl.Caption = Caption;
            ctl.Tag = ControlTag;
            ctl.BeginGroup = BeginGroup;
            if (ImageList != null && Image >= 0 && Image < ImageList.Images.Count) ctl.Picture = ImageList.Images[Image];
            ctl.Executed += OnExecuted;
            bound = ctl;
        }

        void OnExecuted() => Click?.Invoke(this);

        internal void Unbind()
        {
            if (bound != null) bound.Executed -= OnExecuted;
            bound = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Unbind();
            base.Dispose(disposing);
        }
    }

    // Ribbon components: they only hold the designer's settings.
    public class ADXRibbonComponent : Component
    {
        public ADXRibbonComponent(IContainer c) { c.Add(this); }
        public string Caption { get; set; }
        public string Id { get; set; }
        public ADXRibbons Ribbons { get; set; }
        public Color ImageTransparentColor { get; set; }
        public List<ADXRibbonComponent> Controls { get; } = new List<ADXRibbonComponent>();
    }

    public class ADXRibbonTab : ADXRibbonComponent { public ADXRibbonTab(IContainer c) : base(c) { } }
    public class ADXRibbonGroup : ADXRibbonComponent { public ADXRibbonGroup(IContainer c) : base(c) { } }
    public class ADXRibbonButton : ADXRibbonComponent { public ADXRibbonButton(IContainer c) : base(c) { } }
}
