/*
 * Shows a topmost popup listing source links that fades out and closes once the mouse leaves it,
 * and fades back in if the mouse returns first. MouseBounds raises MouseBoundsChanged, and the
 * handler picks a fade rate and restarts a 20 ms timer. Each tick moves Opacity by elapsed seconds
 * times that rate, clamped to 0..1. At 0 the window closes, and OnClosed stops the timer and
 * disposes MouseBounds. The link list is passed straight through to and from the
 * SourceLinkControl.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using Obvirio.Telvivex.UI.SourceSelector;
using Obvirio.Telvivex.Util;
using Telerik.WinControls.UI;
using System.Windows.Forms;

namespace Obvirio.Telvivex.UI
{
    class SourceSelectorWindow : ShapedForm
    {
        public SourceSelectorWindow()
        {
            InitializeComponent();

            mouseBounds = new MouseBounds(this, true);
            mouseBounds.MouseBoundsChanged += mouseBounds_MouseBoundsChanged;

            fadeTimer.Tick += timer_Tick;
            fadeTimer.Interval = 20;
        }

        /// <summary>
        /// Leaving the bounds always starts a fade-out; re-entering starts a fade-in only when the
        /// window is not already fully opaque.
        /// </summary>
        void mouseBounds_MouseBoundsChanged(object sender, EventArgs e)
        {
            if (!mouseBounds.MouseInBounds)
            {
                StartFade(FadeOutRate);
            }
            else if (Opacity != 1)
            {
                StartFade(FadeInRate);
            }
        }

        void timer_Tick(object sender, EventArgs e)
        {
            // Fading uses real elapsed time rather than tick count, so a late tick still moves
            // opacity by the right amount.
            var deltaMs = (DateTime.Now - lastFadeTime).TotalMilliseconds;
            // With the fade-out rate 2 and a 20 ms tick, delta = 0.02 × 2 = 0.04, so 1 goes to
            // 0.96 and a full fade takes about 0.5 s; the fade-in rate −3 adds opacity, taking
            // about 0.33 s from 0 to 1.
            var delta = (deltaMs / 1000) * fadeRate;

            // Clamping makes opacity land exactly on 0 or 1, which the stop check below depends
            // on.
            Opacity = Math.Max(0, Math.Min(1, Opacity - delta));
            lastFadeTime = DateTime.Now;

            // The timer stops at either end, but only a full fade-out closes the window.
            if (Opacity == 0 || Opacity == 1)
            {
                fadeTimer.Stop();
                if (Opacity == 0)
                {
                    OnFadeOut();
                }
            }
        }

        void StartFade(float rate)
        {
            // A hidden window ignores the request, so no fade starts.
            if (Visible)
            {
                fadeRate = rate;
                // Resetting the start time keeps the first tick from counting time since an older
                // fade.
                lastFadeTime = DateTime.Now;

                // Restart the timer, which ticks by its interval.
                fadeTimer.Stop();
                fadeTimer.Start();
            }
        }

        void OnFadeOut()
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Stopping the timer keeps ticks from touching a closed form; nulling mouseBounds
            // stops a second close from disposing it twice.
            fadeTimer.Stop();
            if (mouseBounds != null)
            {
                mouseBounds.Dispose();
                mouseBounds = null;
            }
        }

        public void SetSourceLinks(IList<Obvirio.Telvivex.UI.SourceSelector.SourceLink> sourceLinks)
        {
            uxLinkControl.SetSourceLinks(sourceLinks);
        }

        public IEnumerable<SourceLink> GetSourceLinks()
        {
            return uxLinkControl.GetSourceLinks();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.radLabel1 = new Telerik.WinControls.UI.RadLabel();
            this.radScrollablePanel1 = new Telerik.WinControls.UI.RadScrollablePanel();
            this.uxLinkControl = new Obvirio.Telvivex.UI.SourceSelector.SourceLinkControl();
            ((System.ComponentModel.ISupportInitialize)(this.radLabel1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.radScrollablePanel1)).BeginInit();
            this.radScrollablePanel1.PanelContainer.SuspendLayout();
            this.radScrollablePanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // radLabel1
            // 
            this.radLabel1.Location = new System.Drawing.Point(12, 8);
            this.radLabel1.Name = "radLabel1";
            this.radLabel1.Size = new System.Drawing.Size(60, 16);
            this.radLabel1.TabIndex = 1;
            this.radLabel1.Text = "Attach to...";
            // 
            // radScrollablePanel1
            // 
            this.radScrollablePanel1.AutoScroll = true;
            this.radScrollablePanel1.AutoScrollMargin = new System.Drawing.Size(2, 2);
            this.radScrollablePanel1.AutoScrollMinSize = new System.Drawing.Size(0, 0);
            this.radScrollablePanel1.BackColor = System.Drawing.Color.White;
            this.radScrollablePanel1.Location = new System.Drawing.Point(13, 30);
            this.radScrollablePanel1.Name = "radScrollablePanel1";
            this.radScrollablePanel1.Padding = new System.Windows.Forms.Padding(1);
            // 
            // radScrollablePanel1.PanelContainer
            // 
            this.radScrollablePanel1.PanelContainer.AutoScroll = true;
            this.radScrollablePanel1.PanelContainer.AutoScrollMargin = new System.Drawing.Size(2, 2);
            this.radScrollablePanel1.PanelContainer.Controls.Add(this.uxLinkControl);
            this.radScrollablePanel1.PanelContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.radScrollablePanel1.PanelContainer.Location = new System.Drawing.Point(1, 1);
            this.radScrollablePanel1.PanelContainer.Name = "PanelContainer";
            this.radScrollablePanel1.PanelContainer.Size = new System.Drawing.Size(197, 117);
            this.radScrollablePanel1.PanelContainer.TabIndex = 0;
            this.radScrollablePanel1.RootElement.Padding = new System.Windows.Forms.Padding(1);
            this.radScrollablePanel1.Size = new System.Drawing.Size(216, 119);
            this.radScrollablePanel1.TabIndex = 2;
            this.radScrollablePanel1.Text = "radScrollablePanel1";
            // 
            // uxLinkControl
            // 
            this.uxLinkControl.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.uxLinkControl.AutoSize = true;
            this.uxLinkControl.Location = new System.Drawing.Point(3, 3);
            this.uxLinkControl.Name = "uxLinkControl";
            this.uxLinkControl.Size = new System.Drawing.Size(190, 140);
            this.uxLinkControl.TabIndex = 0;
            // 
            // SourceSelectorWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(59)))), ((int)(((byte)(90)))), ((int)(((byte)(130)))));
            this.ClientSize = new System.Drawing.Size(241, 161);
            this.Controls.Add(this.radScrollablePanel1);
            this.Controls.Add(this.radLabel1);
            this.DoubleBuffered = true;
            this.Name = "SourceSelectorWindow";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "SourceSelectorWindow";
            this.ThemeName = "ControlDefault";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.radLabel1)).EndInit();
            this.radScrollablePanel1.PanelContainer.ResumeLayout(false);
            this.radScrollablePanel1.PanelContainer.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.radScrollablePanel1)).EndInit();
            this.radScrollablePanel1.ResumeLayout(false);
            this.radScrollablePanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        public class AttachItem
        {
            public SmrtSync.SourceController Source;
            public bool CanAttach;
            public bool IsAttached;
        }

        // ReSharper disable InconsistentNaming
        // ReSharper disable MemberCanBePrivate.Global
        // ReSharper disable MemberCanBePrivate.Local
        // ReSharper disable UnusedAutoPropertyAccessor.Local
        // ReSharper disable UnusedMember.Local

        Telerik.WinControls.UI.RadLabel radLabel1;
        SourceLinkControl uxLinkControl;
        Telerik.WinControls.UI.RadScrollablePanel radScrollablePanel1;
        IContainer components;

        /// <summary>
        /// A positive rate lowers opacity and a negative rate raises it, since the tick subtracts
        /// delta.
        /// </summary>
        float fadeRate = 0;
        DateTime lastFadeTime = DateTime.MinValue;
        readonly float FadeInRate = -3f;
        readonly float FadeOutRate = 2f;

        readonly System.Windows.Forms.Timer fadeTimer = new System.Windows.Forms.Timer();
        MouseBounds mouseBounds;
    }

}
