/*
 * Lays out one check box per SourceLink and writes each box's state back into that source's links.
 * SetSourceLinks rebuilds the boxes and keeps the caller's list. A later GetSourceLinks returns
 * those same objects, with the user's ticks as TargetAction values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Obvirio.Telvivex.UI.SourceSelector
{
    /// <summary>
    /// One check box per source: ticked means attach, unticked detach. A source can be ticked
    /// only when attaching is possible or it is attached already.
    /// </summary>
    class SourceLinkControl : UserControl
    {
        readonly FlowLayoutPanel uxLinks = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
        IList<SourceLink> links = new List<SourceLink>();

        public SourceLinkControl()
        {
            Controls.Add(uxLinks);
        }

        public void SetSourceLinks(IList<SourceLink> sourceLinks)
        {
            // The list is kept by reference: the check box handlers change its links in place, and
            // GetSourceLinks hands it back unchanged.
            links = sourceLinks;
            uxLinks.SuspendLayout();
            // The controls are copied first because disposing a control removes it from
            // uxLinks.Controls, which would otherwise change while it is being enumerated.
            foreach (Control c in uxLinks.Controls.Cast<Control>().ToList())
                c.Dispose();
            foreach (var link in links)
            {
                var sl = link;
                // The box's initial state and whether it is enabled come from the first link only.
                // A source with no links makes First throw.
                var itemLink = sl.Links.First();
                bool attached = itemLink.TargetAction == SourceLink.LinkActions.Attach;
                var box = new CheckBox
                {
                    Text = sl.SourceName,
                    AutoSize = true,
                    Checked = attached,
                    Enabled = (itemLink.PossibleActions & SourceLink.LinkActions.Attach) != 0 || attached,
                };
                box.CheckedChanged += (s, e) =>
                {
                    // Every link of the source gets the new action, not only the first. For
                    // example, unticking sets each link to Detach.
                    foreach (var il in sl.Links)
                        il.TargetAction = box.Checked ? SourceLink.LinkActions.Attach : SourceLink.LinkActions.Detach;
                };
                uxLinks.Controls.Add(box);
            }
            uxLinks.ResumeLayout(true);
        }

        public IEnumerable<SourceLink> GetSourceLinks()
        {
            return links;
        }
    }
}
