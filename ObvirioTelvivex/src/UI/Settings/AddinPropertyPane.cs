/*
 * Options page that maps the registry-held app settings onto four check boxes, a log-level list
 * and a log-file box, and shows the add-in's state and licence. LoadSettings reads the settings
 * and fills the controls; SaveSettings writes the controls back into that same settings object, so
 * flag bits the boxes do not cover are kept. Each edit raises PropertyChanged so a host can tell
 * the page changed, and the two buttons resume startup before refreshing the status texts.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Obvirio.Telvivex.Config;
using Obvirio.Telvivex.Util;

namespace Obvirio.Telvivex.UI.Settings
{
    /// <summary>
    /// The add-in's options: its state and licence, the local disable and activation modes and the
    /// log settings, kept in the registry. "Activate..." and "Enable now" resume a paused startup.
    /// </summary>
    internal class AddinPropertyPane : UserControl, IPropertyPane
    {
        public event PropertyChangedEventHandler PropertyChanged;

        readonly Label uxState = new Label { AutoSize = true };
        readonly Label uxLicense = new Label { AutoSize = true };
        readonly CheckBox uxDisableAlways = new CheckBox { Text = "Disable ProperSync", AutoSize = true };
        readonly CheckBox uxDisableAtStartup = new CheckBox { Text = "Do not start ProperSync with Outlook", AutoSize = true };
        readonly CheckBox uxNoAutoActivation = new CheckBox { Text = "Do not activate automatically", AutoSize = true };
        readonly CheckBox uxNoPromptActivation = new CheckBox { Text = "Do not ask for activation", AutoSize = true };
        readonly ComboBox uxLogLevel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
        readonly TextBox uxLogFile = new TextBox { Width = 340 };
        readonly Button uxActivate = new Button { Text = "Activate...", AutoSize = true };
        readonly Button uxEnableNow = new Button { Text = "Enable now", AutoSize = true };
        /// <summary>
        /// Null until LoadSettings or SaveSettings loads it; kept so saving changes only the values
        /// the page controls.
        /// </summary>
        AppRegistrySettings settings;

        IAddinStateControl AddinState { get { return AddinModule.Active; } }
        LicenseManager LicenseManager { get { return AddinModule.Active.LicenseManager; } }

        public AddinPropertyPane()
        {
            Size = new System.Drawing.Size(378, 352);
            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8) };
            var buttons = new FlowLayoutPanel { AutoSize = true };
            buttons.Controls.AddRange(new Control[] { uxActivate, uxEnableNow });
            // Lists each defined SourceLevels value, boxed, so the stored level can be selected
            // and cast back directly.
            uxLogLevel.Items.AddRange(Enum.GetValues(typeof(SourceLevels)).Cast<object>().ToArray());
            layout.Controls.AddRange(new Control[] {
                new Label { Text = "ProperSync state:", AutoSize = true }, uxState,
                new Label { Text = "License:", AutoSize = true }, uxLicense, buttons,
                uxDisableAlways, uxDisableAtStartup, uxNoAutoActivation, uxNoPromptActivation,
                new Label { Text = "Log level:", AutoSize = true }, uxLogLevel,
                new Label { Text = "Log file:", AutoSize = true }, uxLogFile });
            Controls.Add(layout);
            foreach (var box in new[] { uxDisableAlways, uxDisableAtStartup, uxNoAutoActivation, uxNoPromptActivation })
                box.CheckedChanged += (s, e) => OnPropertyChanged(((CheckBox)s).Text);
            uxLogLevel.SelectedIndexChanged += (s, e) => OnPropertyChanged("LogLevel");
            uxLogFile.TextChanged += (s, e) => OnPropertyChanged("LogFile");
            uxActivate.Click += uxActivate_Click;
            uxEnableNow.Click += (s, e) => { AddinState.ResumeStartup(); RefreshStatus(); };
        }

        void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        void uxActivate_Click(object sender, EventArgs e)
        {
            // The callback gets whether the license form succeeded; only then is the paused
            // startup resumed, but the status is refreshed either way.
            LicenseManager.DisplayLicenseForm(success =>
            {
                if (success)
                    AddinState.ResumeStartup();
                RefreshStatus();
            });
        }

        public void LoadSettings()
        {
            settings = new RegistryAccess().Load(new AppRegistrySettings());
            // Each box mirrors one bit; e.g. with LocalDisableWhen holding Always and AtStartup,
            // both disable boxes come up checked.
            uxDisableAlways.Checked = (settings.LocalDisableWhen & DisableModes.Always) != 0;
            uxDisableAtStartup.Checked = (settings.LocalDisableWhen & DisableModes.AtStartup) != 0;
            uxNoAutoActivation.Checked = (settings.SuppressedActivationModes & ActivationModes.Auto) != 0;
            uxNoPromptActivation.Checked = (settings.SuppressedActivationModes & ActivationModes.Prompt) != 0;
            uxLogLevel.SelectedItem = settings.LogLevel;
            uxLogFile.Text = settings.LogFile ?? "";
            RefreshStatus();
        }

        public void SaveSettings()
        {
            // Loads first if LoadSettings never ran, so saving edits the stored values instead of
            // a blank object.
            if (settings == null)
                settings = new RegistryAccess().Load(new AppRegistrySettings());
            // Flag sets or clears one bit and leaves the others, so other DisableModes bits read
            // from the registry are written back unchanged.
            settings.LocalDisableWhen = Flag(settings.LocalDisableWhen, DisableModes.Always, uxDisableAlways.Checked);
            settings.LocalDisableWhen = Flag(settings.LocalDisableWhen, DisableModes.AtStartup, uxDisableAtStartup.Checked);
            settings.SuppressedActivationModes = uxNoAutoActivation.Checked ? settings.SuppressedActivationModes | ActivationModes.Auto : settings.SuppressedActivationModes & ~ActivationModes.Auto;
            settings.SuppressedActivationModes = uxNoPromptActivation.Checked ? settings.SuppressedActivationModes | ActivationModes.Prompt : settings.SuppressedActivationModes & ~ActivationModes.Prompt;
            // With no level selected the stored level stays as it was.
            if (uxLogLevel.SelectedItem != null)
                settings.LogLevel = (SourceLevels)uxLogLevel.SelectedItem;
            settings.LogFile = uxLogFile.Text.Trim();
            new RegistryAccess().Save(settings);
        }

        /// <summary>
        /// E.g. value Always with flag AtStartup and on true gives Always|AtStartup; with on false
        /// it clears AtStartup and keeps Always.
        /// </summary>
        static DisableModes Flag(DisableModes value, DisableModes flag, bool on)
        {
            return on ? value | flag : value & ~flag;
        }

        void RefreshStatus()
        {
            var state = AddinState;
            // Checked in order, so the first matching reason wins: Always before an expired
            // evaluation, then not registered, then the plain disabled text.
            if (state.Enabled)
                uxState.Text = Resources.StatusEnabled;
            else if ((state.DisableReason & DisableModes.Always) != 0)
                uxState.Text = Resources.StatusDisabledAlways;
            else if ((state.DisableReason & DisableModes.EvalutaionExpired) != 0)
                uxState.Text = Resources.StatusDisabledExpired;
            else if ((state.DisableReason & DisableModes.NotRegistered) != 0)
                uxState.Text = Resources.StatusDisabledNotRegistered;
            else
                uxState.Text = Resources.StatusDisabled;
            uxEnableNow.Enabled = !state.Enabled;

            var lm = LicenseManager;
            // With no licence manager loaded the activate button is disabled and no licence query
            // is made.
            uxActivate.Enabled = lm != null;
            if (lm == null)
                uxLicense.Text = Resources.StatusLicNotLoaded;
            else if (lm.IsRegistered)
                uxLicense.Text = string.Format(Resources.StatusLicRegistered, string.Join(", ", Features(lm.ValidateLicense(lm.ActivationKey, lm.ComputerKey))));
            else if (lm.IsEvaluation)
                uxLicense.Text = lm.Expired ? Resources.StatusLicEvaluationExpired : string.Format("{0} ({1} days left)", Resources.StatusLicEvaluation, lm.DaysLeft);
            else
                uxLicense.Text = Resources.StatusLicInvalid;
        }

        static string[] Features(LicenseManager.LicenseStatus status)
        {
            // Unset features become null and are filtered out; e.g. only the task feature gives
            // Task Items, and none gives an empty array, which joins to an empty string.
            return new[] { status.HasCalendarFeature ? "Calendar Items" : null, status.HasTaskFeature ? "Task Items" : null }.Where(f => f != null).ToArray();
        }
    }
}
