// Stand-in for Add-in Express, namespace AddinExpress.OL (not available here): the Outlook forms manager, its
// collection items and the embedded forms. It raises nothing by itself: the stand-in host creates the forms named by
// FormClassName, registers them with their item, and calls the Raise* methods below.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;

namespace AddinExpress.OL
{
    public enum ADXOlCachingStrategy { NewInstanceForEachFolder }
    public enum ADXOlInspectorLayout { BottomSubpane }
    public enum ADXOlExplorerLayout { }
    public enum EmbeddedFormStates { Visible = 1 }

    // Bit n stands for Outlook's OlItemType n (1 << (int)OlItemType), as in AddinExpress.MSO.ADXOlExplorerItemTypes.
    // The two enums share a simple name; 001 names both only fully qualified (AddinModule's designer part).
    [Flags]
    public enum ADXOlExplorerItemTypes { olAppointmentItem = 1 << 1, olContactItem = 1 << 2, olTaskItem = 1 << 3 }

    // The designer sets (ADXOlInspectorItemTypes)3202 for appointment, contact and task inspectors; bit 2048 is unnamed.
    [Flags]
    public enum ADXOlInspectorItemTypes { olAppointment = 2, olContact = 128, olTask = 1024 }

    public class BeforeFormInstanceCreateEventArgs : EventArgs
    {
        public BeforeFormInstanceCreateEventArgs(ADXOlFormsCollectionItem item, object inspectorObj) { Item = item; InspectorObj = inspectorObj; }
        public ADXOlFormsCollectionItem Item { get; }
        public object InspectorObj { get; }
        public bool Cancel { get; set; }
    }

    public class ADXLeaveEventArgs : EventArgs { }

    public class ADXOlFormsManager : Component
    {
        public delegate void BeforeFormInstanceCreate_EventHandler(object sender, BeforeFormInstanceCreateEventArgs args);
        public delegate void NewInspector_EventHandler(object inspectorObj);

        public ADXOlFormsManager(IContainer c)
        {
            c.Add(this);
            Items = new ADXOlFormsCollection(this);
        }

        public ADXOlFormsCollection Items { get; }
        public ADXAddinModule Owner { get; private set; }

        public event BeforeFormInstanceCreate_EventHandler ADXBeforeFormInstanceCreate;
        public event NewInspector_EventHandler ADXNewInspector;
        // Raised by ADXOlFormsCollectionItem.ApplyTo: the host re-runs form creation for (item, inspector).
        public event Action<ADXOlFormsCollectionItem, object> ApplyRequested;

        public void SetOwner(ADXAddinModule owner) { Owner = owner; }

        public void RaiseNewInspector(object inspectorObj) => ADXNewInspector?.Invoke(inspectorObj);

        // Returns true when a handler cancelled the form's creation.
        public bool RaiseBeforeFormInstanceCreate(ADXOlFormsCollectionItem item, object inspectorObj)
        {
            var args = new BeforeFormInstanceCreateEventArgs(item, inspectorObj);
            ADXBeforeFormInstanceCreate?.Invoke(this, args);
            return args.Cancel;
        }

        internal void RequestApply(ADXOlFormsCollectionItem item, object inspector) => ApplyRequested?.Invoke(item, inspector);
    }

    public class ADXOlFormsCollection : Collection<ADXOlFormsCollectionItem>
    {
        readonly ADXOlFormsManager manager;
        internal ADXOlFormsCollection(ADXOlFormsManager manager) { this.manager = manager; }

        protected override void InsertItem(int index, ADXOlFormsCollectionItem item)
        {
            item.FormsManager = manager;
            base.InsertItem(index, item);
        }
    }

    public class ADXOlFormsCollectionItem : Component
    {
        readonly List<ADXOlForm> forms = new List<ADXOlForm>();

        public ADXOlFormsCollectionItem(IContainer c) { c.Add(this); }

        public ADXOlFormsManager FormsManager { get; internal set; }
        public string FormClassName { get; set; }
        public bool AlwaysShowHeader { get; set; }
        public bool UseOfficeThemeForBackground { get; set; }
        public ADXOlCachingStrategy Cached { get; set; }
        public ADXOlInspectorItemTypes InspectorItemTypes { get; set; }
        public ADXOlInspectorLayout InspectorLayout { get; set; }
        public ADXOlExplorerItemTypes ExplorerItemTypes { get; set; }
        public ADXOlExplorerLayout ExplorerLayout { get; set; }

        public IReadOnlyList<ADXOlForm> Forms => forms;

        // The host calls this for each form it created from FormClassName; a closed form is dropped again.
        public void RegisterForm(ADXOlForm form, object inspectorObj, object explorerObj)
        {
            form.AddinModule = FormsManager?.Owner;
            form.InspectorObj = inspectorObj;
            form.ExplorerObj = explorerObj;
            forms.Add(form);
            form.FormClosed += (s, e) => UnregisterForm(form);
        }

        public void UnregisterForm(ADXOlForm form) => forms.Remove(form);

        public ADXOlForm GetCurrentForm(EmbeddedFormStates state) => forms.LastOrDefault(f => state != EmbeddedFormStates.Visible || f.Visible);

        public void ApplyTo(object inspector) => FormsManager?.RequestApply(this, inspector);
    }

    public class ADXOlForm : Form
    {
        public delegate void BeforeFormShow_EventHandler();
        public delegate void AfterFormShow_EventHandler();
        public delegate void SelectionChange_EventHandler();
        public delegate void Leave_EventHandler(object sender, ADXLeaveEventArgs e);

        public ADXAddinModule AddinModule { get; set; }
        public object InspectorObj { get; set; }
        public object ExplorerObj { get; set; }

        public event BeforeFormShow_EventHandler ADXBeforeFormShow;
        public event AfterFormShow_EventHandler ADXAfterFormShow;
        public event SelectionChange_EventHandler ADXSelectionChange;
        public event Leave_EventHandler ADXLeave;

        // Add-in Express has made the form's window (embedded in Outlook's) before it raises BeforeFormShow.
        public void RaiseBeforeFormShow()
        {
            if (!IsHandleCreated) CreateHandle();
            ADXBeforeFormShow?.Invoke();
        }
        public void RaiseAfterFormShow() => ADXAfterFormShow?.Invoke();
        public void RaiseSelectionChange() => ADXSelectionChange?.Invoke();
        public void RaiseLeave() => ADXLeave?.Invoke(this, new ADXLeaveEventArgs());
    }
}
