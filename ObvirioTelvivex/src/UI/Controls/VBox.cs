/*
 * A user control that stacks its visible children top to bottom, stretches each to the available
 * width and sizes itself to fit them. A layout engine instance owned by each box does the placing
 * and also answers preferred-size queries. It remembers the last size it produced, so a re-layout
 * of the box itself at an unchanged width just restores that height.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Layout;

namespace Obvirio.Telvivex.UI.Controls
{
	public class VBox : DevExpress.XtraEditors.XtraUserControl
	{
		private System.ComponentModel.IContainer components;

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
			this.SuspendLayout();
			// 
			// VBox
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Name = "VBox";
			this.Size = new System.Drawing.Size(0, 0);
			this.ResumeLayout(false);

		}


		public class SimpleGridLayout : LayoutEngine
		{

			private const int ProposedControlHeight = 200;

			public Size GetPreferredSize(Control parent, Size proposedSize)
			{
				int runningHeight = 0;

				int runningWidth = proposedSize.Width;

				foreach (Control c in parent.Controls)
				{
					if (c.AutoSize)
					{
						// Auto-sized children report their height at the current width against a
						// fixed 200-pixel proposal; unlike Layout, hidden children count and top
						// margins do not.
						Size c_preferred_size = c.GetPreferredSize(new Size(runningWidth, ProposedControlHeight));
						runningHeight += (c_preferred_size.Height + c.Margin.Bottom);
					}
					else
					{
						runningHeight += (c.Height + c.Margin.Bottom);
					}
				}

				if (runningHeight > 0)
					runningHeight += parent.Padding.Vertical;

				return new Size(runningWidth, runningHeight);
			}

			public override bool Layout(object container, LayoutEventArgs layoutEventArgs)
			{
				Control parent = (Control)container;

				Rectangle prev_dispRect = parent.DisplayRectangle;
				Point prev_dispRectLoc = prev_dispRect.Location;
				
				// A pass raised by the box itself at the width of the last pass keeps the last
				// height and skips placing children.
				if (layoutEventArgs.AffectedControl == parent && lastLayoutWidth == parent.Width) {
					parent.Height = lastLayoutHeight;
					return false;
				}

				foreach (Control c in parent.Controls)
				{
					if (c.Visible) {
						// reset the x value
						prev_dispRectLoc.X = prev_dispRect.X;

						prev_dispRectLoc.Offset(c.Margin.Left, c.Margin.Top);
						c.Location = prev_dispRectLoc;
						
						if (c.AutoSize)
						{
							Size proposed_c_size = new Size(prev_dispRect.Width, ProposedControlHeight);
							c.Size = c.GetPreferredSize(proposed_c_size);
						}

						// width should match parent's (minus "c" X position)
						c.Width = prev_dispRect.Width - c.Location.X;
						
						// Example: with the display area at Y 0, a child with margins of 3 and
						// height 20 sits at Y 3 and moves the cursor to 26, so the next child
						// starts at 29.
						prev_dispRectLoc.Y += (c.Height + c.Margin.Bottom);
					}
				}

				int newHeight = prev_dispRectLoc.Y + parent.Padding.Bottom;

				parent.Width = prev_dispRect.Width + parent.Padding.Horizontal + (parent.Width - parent.ClientSize.Width);
				parent.Height = newHeight;

				bool changed = lastLayoutWidth != parent.Width || lastLayoutHeight != parent.Height;
				lastLayoutWidth = parent.Width;
				lastLayoutHeight = parent.Height;
				return changed;

			}

			/// <summary>
			/// Both start at -1 so the first pass always reports a change and the early return
			/// cannot fire before one has run.
			/// </summary>
			int lastLayoutWidth = -1;
			int lastLayoutHeight = -1;
		}

		readonly SimpleGridLayout layoutEngine = new SimpleGridLayout();

		public VBox()
		{
			InitializeComponent();
		}

		public override LayoutEngine LayoutEngine
		{
			get { return layoutEngine; }
		}

		public override Size GetPreferredSize(Size proposedSize) {

			Size prefSize = layoutEngine.GetPreferredSize(this, proposedSize);
			return prefSize;
		}

	}
}
