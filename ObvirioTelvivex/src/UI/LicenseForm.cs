/*
 * Shows the license state from a LicenseManager in a fixed, topmost dialog and lets the user
 * activate with a key or clear the stored keys. The constructor loads the keys into the fields and
 * validates them to set the status text and large image. It then refreshes the key icon and the
 * feature list. Editing the key box revalidates it and updates only the small icon, while Activate
 * tries Register before an online Activate that can ask for proxy credentials. RefreshKeyFields
 * re-reads the keys after each change, and images are found by the key names given to the image
 * lists in InitializeComponent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Obvirio.Telvivex.Util;

namespace Obvirio.Telvivex.UI
{
	internal class LicenseForm : DevExpress.XtraEditors.XtraForm
    {
        private ILogger Log = LogManager.Create(typeof(LicenseForm));

        private string defaultActivationKey;

        private LicenseManager licenseManager;

		public LicenseForm(LicenseManager licenseManager, string defaultActivationKey)
		{
			this.InitializeComponent();
			this.licenseManager = licenseManager;
			// A null default becomes empty, so RefreshKeyFields never assigns null to the key box.
			this.defaultActivationKey = defaultActivationKey ?? "";
			// Must run after InitializeComponent, because it fills the text boxes read on the next
			// line, and setting the key box can raise the TextChanged handler wired there.
			this.RefreshKeyFields();

			LicenseManager.LicenseStatus status = licenseManager.ValidateLicense(this.uxActivationKey.Text, this.uxComputerKey.Text);
			// When not activated, the status text and large image keep the values loaded from
			// resources.
			if (status.IsActivated)
			{
				if (status.IsRegistered)
				{
					this.uxStatusResult.Text = LicenseFormResources.ValidLicense;
					this.uxStatusImage.Image = this.uxImgList32.Images["certificate_ok.ico"];
				} 
				else
				{
					this.uxStatusResult.Text = LicenseFormResources.ValidEvalutaionLicense;
					this.uxStatusImage.Image = this.uxImgList32.Images["certificate_warning.ico"];
				}
			}
	        RefreshActivationKeyImage(status);
	        RefreshFeatures(status);
		}

        private void txtActivationKey_TextChanged(object sender, EventArgs e)
        {
            string keyText = this.uxActivationKey.Text.Trim();
            // Validates the trimmed key alone with an empty computer key, and updates only the
            // small icon and its tooltip; the status text is left as it is.
            var licenseStatus = licenseManager.ValidateLicense(keyText, "");

            this.RefreshActivationKeyImage(licenseStatus);
        }

        private void uxActivate_Click(object sender, EventArgs e)
        {
            this.ValidateOrActivate(this.uxActivationKey.Text.Trim());
        }

		private void uxClose_Click(object sender, EventArgs e)
		{
			this.Close();
		}

        private void uxClearKeys_Click(object sender, EventArgs e)
        {
            System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(
                "Clear Activation and License keys? This may prevent ProperSync from working correctly.",
                "Clear license keys", System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Exclamation);

            if (System.Windows.Forms.DialogResult.Yes == result)
            {
                this.licenseManager.DeleteKeys();
                this.ShowNotActivated();
                this.RefreshKeyFields();
                // After DeleteKeys, a status with NeedsActivation set drives the icon. It shows
                // the refresh image and overrides the icon that RefreshKeyFields just set.
                var status = new LicenseManager.LicenseStatus() { NeedsActivation = true };
                RefreshActivationKeyImage(status);
                RefreshFeatures(status);
            }
        }

        /// <summary>
        /// Returns null unless the proxy dialog is confirmed with OK. It is passed to Activate as a
        /// callback, so the dialog appears only when Activate invokes it.
        /// </summary>
        private LicenseManager.ProxyCredentials GetCredentials()
        {
            ProxyCredentials proxyCreds = new ProxyCredentials();
            DialogResult result = proxyCreds.ShowDialog();
            if (result == DialogResult.OK)
            {
                return new LicenseManager.ProxyCredentials()
                {
                    User = proxyCreds.User,
                    Domain = proxyCreds.Domain,
                    Password = proxyCreds.Password
                };
            }

            return null;
        }

        private void ShowSuccessStatus()
        {
            this.uxStatusResult.Text = LicenseFormResources.ActivationSuccess;
            this.uxStatusImage.Image = this.uxImgList32.Images["certificate_ok.ico"];
            this.uxActivationKeyImage.Image = uxImgList16.Images["certificate_ok.png"];
            this.uxStatusTooltip.SetToolTip(this.uxActivationKeyImage, LicenseFormResources.ActivationSuccess);
        }

        /// <summary>
        /// Unlike ShowSuccessStatus, this leaves the small key icon unchanged and sets only its
        /// tooltip.
        /// </summary>
        private void ShowFailureStatus(string message)
        {
            this.uxStatusResult.Text = LicenseFormResources.ActivationFailed + " " + message;
            this.uxStatusImage.Image = this.uxImgList32.Images["certificate_broken.ico"];
            this.uxStatusTooltip.SetToolTip(this.uxActivationKeyImage, LicenseFormResources.ActivationFailed);
        }

        private void ShowNotActivated()
        {
            this.uxStatusResult.Text = LicenseFormResources.InvalidLicense;
            this.uxStatusImage.Image = this.uxImgList32.Images["certificate_broken.ico"];
            this.uxStatusTooltip.SetToolTip(this.uxActivationKeyImage, LicenseFormResources.InvalidLicense);
        }

        /// <summary>
        /// Register is tried first with the key, and Activate is called only when Register fails.
        /// Activate's failure message is appended to the status text. Callers pass the key as is;
        /// the Activate button trims it first.
        /// </summary>
        public void ValidateOrActivate(string registrationKey)
        {
            if (licenseManager.Register(null, registrationKey))
            {
                this.ShowSuccessStatus();
                this.RefreshKeyFields();
                return;
            }

            string failureMessage;
            if (licenseManager.Activate(registrationKey, out failureMessage, GetCredentials))
            {
                this.ShowSuccessStatus();
                this.RefreshKeyFields();
            }
            else
                this.ShowFailureStatus(failureMessage);
        }

        private void RefreshFeatures(LicenseManager.LicenseStatus status)
        {
            // Features are listed only for a valid or evaluation license. For example, both
            // feature flags set gives "Calendar Items, Task Items", and neither gives an empty
            // box.
            if (status.ValidLicense || status.IsEvaluation)
            {
                var features = new List<string>();
                if (status.HasCalendarFeature)
                    features.Add("Calendar Items");
                if (status.HasTaskFeature)
                    features.Add("Task Items");

                uxFeatures.Text = string.Join(", ", features.ToArray());
            }
            else
            {
                uxFeatures.Text = "";
            }
        }

        private void RefreshActivationKeyImage(LicenseManager.LicenseStatus status)
        {
            // The tooltip always takes the status message. Branch order matters: NeedsActivation
            // wins over evaluation, and an evaluation status is checked before ValidLicense.
            this.uxStatusTooltip.SetToolTip(uxActivationKeyImage, status.Message);

            if (status.NeedsActivation)
            {
                uxActivationKeyImage.Image = uxImgList16.Images["certificate_refresh.png"];
            }
            else if (status.IsEvaluation)
            {
                if (status.EvaluationExpired)
                    uxActivationKeyImage.Image = uxImgList16.Images["certificate_broken.png"];
                else
                    uxActivationKeyImage.Image = uxImgList16.Images["certificate_warning.png"];
            }
            else if (status.ValidLicense)
            {
                uxActivationKeyImage.Image = uxImgList16.Images["certificate_ok.png"];
            }
            else
            {
                uxActivationKeyImage.Image = uxImgList16.Images["certificate_error.png"];
            }
        }

        public void RefreshKeyFields()
        {
            this.uxActivationKey.Text = this.licenseManager.ActivationKey;
            this.uxComputerKey.Text = this.licenseManager.ComputerKey;

            // Validates only the stored computer key, with an empty activation key.
            var status = licenseManager.ValidateLicense("", licenseManager.ComputerKey);
            RefreshActivationKeyImage(status);
            RefreshFeatures(status);

            // If activated with no stored activation key, the key box mirrors the computer key. If
            // neither key is stored, it shows the default key passed to the constructor.
            if (status.IsActivated && String.IsNullOrEmpty(this.licenseManager.ActivationKey))
            {
                this.uxActivationKey.Text = this.uxComputerKey.Text;
            }
            else if (String.IsNullOrEmpty(this.licenseManager.ActivationKey) && String.IsNullOrEmpty(this.licenseManager.ComputerKey))
            {
                this.uxActivationKey.Text = defaultActivationKey;
            }
            this.uxMachineID.Text = this.licenseManager.CurrentComputerID;
        }

		/// <summary>
		/// Builds the controls from the form's resources and wires the button and TextChanged
		/// handlers. It names each image list entry by index so that lookups such as
		/// Images["certificate_ok.ico"] resolve; renaming a key breaks those lookups.
		/// </summary>
		private void InitializeComponent()
		{
            ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(LicenseForm));
            this._label1 = new Label();
            this.uxActivationKeyImage = new PictureBox();
            this.uxImgList16 = new ImageList();
            this.uxStatusTooltip = new ToolTip();
            this.uxStatusImage = new PictureBox();
            this.pictLogo = new PictureBox();
            this.lblLogoText = new Label();
            this.uxImgList32 = new ImageList();
            this._label2 = new Label();
            this._lblMachineKey = new Label();
            this._lblMachineID = new Label();
            this._label3 = new Label();
            this._label4 = new Label();
            this.uxClearKeys = new DevExpress.XtraEditors.SimpleButton();
            this.uxActivate = new DevExpress.XtraEditors.SimpleButton();
            this.uxClose = new DevExpress.XtraEditors.SimpleButton();
            this.uxStatusResult = new DevExpress.XtraEditors.MemoEdit();
            this.uxFeatures = new DevExpress.XtraEditors.TextEdit();
            this.uxComputerKey = new DevExpress.XtraEditors.TextEdit();
            this.uxMachineID = new DevExpress.XtraEditors.TextEdit();
            this.uxActivationKey = new DevExpress.XtraEditors.TextEdit();
            ((ISupportInitialize)this.uxActivationKeyImage).BeginInit();
            ((ISupportInitialize)this.uxStatusImage).BeginInit();
            ((ISupportInitialize)this.pictLogo).BeginInit();
            ((ISupportInitialize)this.uxStatusResult.Properties).BeginInit();
            ((ISupportInitialize)this.uxFeatures.Properties).BeginInit();
            ((ISupportInitialize)this.uxComputerKey.Properties).BeginInit();
            ((ISupportInitialize)this.uxMachineID.Properties).BeginInit();
            ((ISupportInitialize)this.uxActivationKey.Properties).BeginInit();
            base.SuspendLayout();
            componentResourceManager.ApplyResources(this._label1, "_label1");
            this._label1.Name = "_label1";
            componentResourceManager.ApplyResources(this.uxActivationKeyImage, "uxActivationKeyImage");
            this.uxActivationKeyImage.Name = "uxActivationKeyImage";
            this.uxActivationKeyImage.TabStop = false;
            this.uxStatusTooltip.SetToolTip(this.uxActivationKeyImage, componentResourceManager.GetString("uxActivationKeyImage.ToolTip"));
            this.uxImgList16.ImageStream = (ImageListStreamer)componentResourceManager.GetObject("uxImgList16.ImageStream");
            this.uxImgList16.TransparentColor = Color.Transparent;
            this.uxImgList16.Images.SetKeyName(0, "certificate.png");
            this.uxImgList16.Images.SetKeyName(1, "certificate_add.png");
            this.uxImgList16.Images.SetKeyName(2, "certificate_broken.png");
            this.uxImgList16.Images.SetKeyName(3, "certificate_delete.png");
            this.uxImgList16.Images.SetKeyName(4, "certificate_error.png");
            this.uxImgList16.Images.SetKeyName(5, "certificate_information.png");
            this.uxImgList16.Images.SetKeyName(6, "certificate_new.png");
            this.uxImgList16.Images.SetKeyName(7, "certificate_ok.png");
            this.uxImgList16.Images.SetKeyName(8, "certificate_preferences.png");
            this.uxImgList16.Images.SetKeyName(9, "certificate_refresh.png");
            this.uxImgList16.Images.SetKeyName(10, "certificate_view.png");
            this.uxImgList16.Images.SetKeyName(11, "certificate_warning.png");
            componentResourceManager.ApplyResources(this.uxStatusImage, "uxStatusImage");
            this.uxStatusImage.Name = "uxStatusImage";
            this.uxStatusImage.TabStop = false;
            componentResourceManager.ApplyResources(this.pictLogo, "pictLogo");
            this.pictLogo.Name = "pictLogo";
            this.pictLogo.TabStop = false;
            componentResourceManager.ApplyResources(this.lblLogoText, "lblLogoText");
            this.lblLogoText.ForeColor = Color.Black;
            this.lblLogoText.Name = "lblLogoText";
            this.uxImgList32.ImageStream = (ImageListStreamer)componentResourceManager.GetObject("uxImgList32.ImageStream");
            this.uxImgList32.TransparentColor = Color.Transparent;
            this.uxImgList32.Images.SetKeyName(0, "certificate.ico");
            this.uxImgList32.Images.SetKeyName(1, "certificate_add.ico");
            this.uxImgList32.Images.SetKeyName(2, "certificate_broken.ico");
            this.uxImgList32.Images.SetKeyName(3, "certificate_delete.ico");
            this.uxImgList32.Images.SetKeyName(4, "certificate_error.ico");
            this.uxImgList32.Images.SetKeyName(5, "certificate_information.ico");
            this.uxImgList32.Images.SetKeyName(6, "certificate_new.ico");
            this.uxImgList32.Images.SetKeyName(7, "certificate_ok.ico");
            this.uxImgList32.Images.SetKeyName(8, "certificate_preferences.ico");
            this.uxImgList32.Images.SetKeyName(9, "certificate_refresh.ico");
            this.uxImgList32.Images.SetKeyName(10, "certificate_view.ico");
            this.uxImgList32.Images.SetKeyName(11, "certificate_warning.ico");
            componentResourceManager.ApplyResources(this._label2, "_label2");
            this._label2.Name = "_label2";
            componentResourceManager.ApplyResources(this._lblMachineKey, "_lblMachineKey");
            this._lblMachineKey.Name = "_lblMachineKey";
            componentResourceManager.ApplyResources(this._lblMachineID, "_lblMachineID");
            this._lblMachineID.Name = "_lblMachineID";
            componentResourceManager.ApplyResources(this._label3, "_label3");
            this._label3.Name = "_label3";
            componentResourceManager.ApplyResources(this._label4, "_label4");
            this._label4.Name = "_label4";
            componentResourceManager.ApplyResources(this.uxClearKeys, "uxClearKeys");
            this.uxClearKeys.Name = "uxClearKeys";
            this.uxClearKeys.Click += new EventHandler(this.uxClearKeys_Click);
            componentResourceManager.ApplyResources(this.uxActivate, "uxActivate");
            this.uxActivate.Name = "uxActivate";
            this.uxActivate.Click += new EventHandler(this.uxActivate_Click);
            componentResourceManager.ApplyResources(this.uxClose, "uxClose");
            this.uxClose.Name = "uxClose";
            this.uxClose.Click += new EventHandler(this.uxClose_Click);
            componentResourceManager.ApplyResources(this.uxStatusResult, "uxStatusResult");
            this.uxStatusResult.Name = "uxStatusResult";
            this.uxStatusResult.Properties.ReadOnly = true;
            componentResourceManager.ApplyResources(this.uxFeatures, "uxFeatures");
            this.uxFeatures.Name = "uxFeatures";
            this.uxFeatures.Properties.ReadOnly = true;
            componentResourceManager.ApplyResources(this.uxComputerKey, "uxComputerKey");
            this.uxComputerKey.Name = "uxComputerKey";
            this.uxComputerKey.Properties.ReadOnly = true;
            componentResourceManager.ApplyResources(this.uxMachineID, "uxMachineID");
            this.uxMachineID.Name = "uxMachineID";
            this.uxMachineID.Properties.ReadOnly = true;
            componentResourceManager.ApplyResources(this.uxActivationKey, "uxActivationKey");
            this.uxActivationKey.Name = "uxActivationKey";
            this.uxActivationKey.TextChanged += new EventHandler(this.txtActivationKey_TextChanged);
            componentResourceManager.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Dpi;
            base.Controls.Add(this.uxActivationKey);
            base.Controls.Add(this.uxMachineID);
            base.Controls.Add(this.uxComputerKey);
            base.Controls.Add(this.uxFeatures);
            base.Controls.Add(this.uxStatusResult);
            base.Controls.Add(this.uxClose);
            base.Controls.Add(this.uxActivate);
            base.Controls.Add(this.uxClearKeys);
            base.Controls.Add(this._label4);
            base.Controls.Add(this._label3);
            base.Controls.Add(this._lblMachineID);
            base.Controls.Add(this._lblMachineKey);
            base.Controls.Add(this.uxStatusImage);
            base.Controls.Add(this.uxActivationKeyImage);
            base.Controls.Add(this._label2);
            base.Controls.Add(this._label1);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "LicenseForm";
            base.SizeGripStyle = SizeGripStyle.Hide;
            base.TopMost = true;
            ((ISupportInitialize)this.uxActivationKeyImage).EndInit();
            ((ISupportInitialize)this.uxStatusImage).EndInit();
            ((ISupportInitialize)this.pictLogo).EndInit();
            ((ISupportInitialize)this.uxStatusResult.Properties).EndInit();
            ((ISupportInitialize)this.uxFeatures.Properties).EndInit();
            ((ISupportInitialize)this.uxComputerKey.Properties).EndInit();
            ((ISupportInitialize)this.uxMachineID.Properties).EndInit();
            ((ISupportInitialize)this.uxActivationKey.Properties).EndInit();
            base.ResumeLayout(false);
            base.PerformLayout();
		}

		private IContainer components;

		private Label _label1;

		private PictureBox uxActivationKeyImage;

		/// <summary>
		/// 16-pixel icons for the small key image, looked up by their .png key names.
		/// </summary>
		private ImageList uxImgList16;

		private ToolTip uxStatusTooltip;

		private PictureBox uxStatusImage;

		/// <summary>
		/// 32-pixel icons for the large status image, looked up by their .ico key names.
		/// </summary>
		private ImageList uxImgList32;

		private PictureBox pictLogo;

		private Label lblLogoText;

		private Label _label2;

		private Label _lblMachineKey;

		private Label _lblMachineID;

		private Label _label3;

		private Label _label4;

		private DevExpress.XtraEditors.SimpleButton uxClearKeys;

		private DevExpress.XtraEditors.SimpleButton uxActivate;

		private DevExpress.XtraEditors.SimpleButton uxClose;

        private DevExpress.XtraEditors.MemoEdit uxStatusResult;

        private DevExpress.XtraEditors.TextEdit uxFeatures;

        private DevExpress.XtraEditors.TextEdit uxComputerKey;

        private DevExpress.XtraEditors.TextEdit uxMachineID;

        /// <summary>
        /// The only editor here not set to read-only; its TextChanged handler revalidates the key
        /// on every edit.
        /// </summary>
        private DevExpress.XtraEditors.TextEdit uxActivationKey;
	}
}
