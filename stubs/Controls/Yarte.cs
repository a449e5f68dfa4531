// Stand-in for YARTE, the HTML editor control (not available here): the document is edited as plain text in a
// TextBox. Html reads back exactly what was set until the user edits the text; edited text is returned as HTML.
using System;
using System.Windows.Forms;

namespace YARTE.UI
{
    public class HtmlEditor : UserControl
    {
        readonly TextBox box = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        string html, shown;

        public HtmlEditor() { Controls.Add(box); }

        public string Html
        {
            get => box.Text == shown ? html : StandIn.HtmlText.FromPlain(box.Text);
            set { html = value; box.Text = (StandIn.HtmlText.ToPlain(value) ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine); shown = box.Text; }
        }

        public void Document_Clicked(EventHandler handler) => box.Click += handler;
    }
}

namespace YARTE.UI.Buttons
{
    public static class PredefinedButtonSets
    {
        // The plain-text stand-in has no formatting buttons to add.
        public static void SetupDefaultButtons(HtmlEditor editor) { }
    }
}
