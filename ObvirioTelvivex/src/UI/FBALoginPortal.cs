/*
 * Shows a login web page in a topmost dialog and captures the site's cookies once sign-in
 * succeeds. GetAuth records the portal address, hooks the browser's Navigated event and starts
 * navigation. After each page load, authPortal_Navigated reads the cookies for the site root
 * through a fresh CookieMonster. When a FedAuth cookie is present, it stores the collection in
 * Cookies, sets DialogResult to OK and closes. Callers check HaveCookies or read Cookies after the
 * dialog ends.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Obvirio.Telvivex.RemoteAccess;
using Obvirio.Telvivex.UI;

namespace Obvirio.Telvivex.UI
{
    public class FBALoginPortal : XtraForm
    {
        /// <summary>
        /// Each read builds a new CookieMonster, so no cookie reader is kept between page loads.
        /// </summary>
        private CookieMonster CookieMonster
        {
            get
            {
                return new CookieMonster();
            }
        }

        public bool HaveCookies
        {
            get { return Cookies != null; }
        }

        public string ResourceTitle
        {
            get { return uxResource.Text; }
            set { uxResource.Text = value; }
        }

        public FBALoginPortal()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Throws ArgumentNullException before touching any state when portal is null. Otherwise it
        /// hooks the handler before navigating, so the first page load is seen.
        /// </summary>
        public void GetAuth(Uri portal)
        {
            if (portal == null)
            {
                throw new ArgumentNullException("portal");
            }
            portalUrl = portal;
            authPortal.Navigated += new WebBrowserNavigatedEventHandler(authPortal_Navigated);
            authPortal.Navigate(portal);
        }

        private void authPortal_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            var url = e.Url;
            var rootUrl = new Uri(url, "/");
            var rootUrlString = rootUrl.ToString();

            var cookieAccess = CookieMonster.DoInternetGetCookieEx(rootUrlString);
            var cookies = cookieAccess.GetCookies(rootUrl);

            loadCount++;
            // A page that loads with FedAuth closes the dialog with OK; otherwise it stays open
            // for the user to log in.
            if (cookies["FedAuth"] != null)
            {
                Cookies = cookies;
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                Show();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.authPortal = new System.Windows.Forms.WebBrowser();
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            this.uxResource = new DevExpress.XtraEditors.LabelControl();
            this.SuspendLayout();
            // 
            // authPortal
            // 
            this.authPortal.Location = new System.Drawing.Point(0, 30);
            this.authPortal.Margin = new System.Windows.Forms.Padding(2);
            this.authPortal.MinimumSize = new System.Drawing.Size(15, 16);
            this.authPortal.Name = "authPortal";
            this.authPortal.Size = new System.Drawing.Size(557, 426);
            this.authPortal.TabIndex = 0;
            // 
            // labelControl1
            // 
            this.labelControl1.Location = new System.Drawing.Point(12, 12);
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.Size = new System.Drawing.Size(49, 13);
            this.labelControl1.TabIndex = 1;
            this.labelControl1.Text = "Resource:";
            // 
            // uxResource
            // 
            this.uxResource.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            this.uxResource.Location = new System.Drawing.Point(67, 12);
            this.uxResource.Name = "uxResource";
            this.uxResource.Size = new System.Drawing.Size(478, 13);
            this.uxResource.TabIndex = 2;
            // 
            // FBALoginPortal
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(557, 456);
            this.Controls.Add(this.uxResource);
            this.Controls.Add(this.labelControl1);
            this.Controls.Add(this.authPortal);
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FBALoginPortal";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Login";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private IContainer components;
        private WebBrowser authPortal;
        private LabelControl labelControl1;
        private LabelControl uxResource;
        private Uri portalUrl = null;
        /// <summary>
        /// Stays null until a page load finds FedAuth; HaveCookies is true only after that.
        /// </summary>
        public CookieCollection Cookies = null;
        private int loadCount = 0;

    }
}
