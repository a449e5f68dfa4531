/*
 * An owner-drawn combo box that lists named colors, each drawn as a small outlined swatch beside
 * its spaced-out name. FillComboBox walks every KnownColor, keeps the opaque non-system ones whose
 * brightness and saturation fall within the given ranges, and adds them as ColorLabelComboItem
 * entries. OnDrawItem paints those entries, and SelectedColor maps between the selection and a
 * Color. The list should be filled before SelectedColor is assigned, because a color with no match
 * selects index 0.
 */
#pragma warning disable 0168
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Text.RegularExpressions;
using System.ComponentModel;

namespace Obvirio.Telvivex.UI.Controls
{
    /// <summary>
    /// Shows the standard ComboBox icon for this control in the designer toolbox.
    /// </summary>
    [ToolboxBitmap(typeof(ComboBox))]
    public class ColorLabelCombo : ComboBox
    {
        ImageList imgs = new ImageList();


        public ColorLabelCombo()
        {
            // OwnerDrawFixed makes the control call OnDrawItem for every entry, at a fixed item
            // height.
            this.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
        }

        /// <summary>
        /// Returns the currently selected color in the combo box,
        /// or Color.Transparent if none is selected.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color SelectedColor
        {
            get
            {
                // The as-cast yields null when nothing is selected or the selection is not a color
                // item, and that case reports Transparent.
                ColorLabelComboItem item = this.SelectedItem as ColorLabelComboItem;
                if (item != null)
                    return item.Color;
                else
                    return Color.Transparent;
            }
            set
            {
                for (int i = 0; i < this.Items.Count; i++)
                {
                    ColorLabelComboItem item = this.Items[i] as ColorLabelComboItem;

                    // Comparing ARGB components, rather than whole Color values, lets
                    // FromArgb(255, 255, 0, 0) match the known-color Red entry, because Color
                    // equality also compares name and known-color state.
                    if (item != null &&
                        item.Color.A == value.A &&
                        item.Color.R == value.R &&
                        item.Color.G == value.G &&
                        item.Color.B == value.B)
                    {
                        this.SelectedIndex = i;
                        return;
                    }
                }

                // Falls back to the first entry when no item matches the color.
                this.SelectedIndex = 0;
            }
        }


        /// <summary>
        /// Fills the combo box with all valid colors (or all System.Drawn.Color colors).
        /// </summary>
        public void FillComboBox()
        {
            // float.MinValue and float.MaxValue make both range checks pass for every color, so
            // only the system-color and opacity filters remain.
            FillComboBox(float.MinValue, float.MaxValue, float.MinValue, float.MaxValue);
        }

        /// <summary>
        /// Fills the combo box with colors with the appropriate brightness.
        /// </summary>
        public void FillComboBox(float minBrightness, float maxBrightness)
        {
            FillComboBox(minBrightness, maxBrightness, float.MinValue, float.MaxValue);
        }

        public void FillComboBox(float minBrightness, float maxBrightness,
         float minSaturation, float maxSaturation)
        {
            // BeginUpdate stops repainting while many items are added, and the finally block makes
            // sure EndUpdate runs even if filling throws.
            this.BeginUpdate();

            try
            {
                Items.Clear();
                foreach (KnownColor kc in Enum.GetValues(typeof(KnownColor)))
                {
                    Color c = Color.FromKnownColor(kc);
                    float brightness = c.GetBrightness();
                    float saturation = c.GetSaturation();

                    // GetBrightness and GetSaturation return values from 0 to 1. A >= 250 drops
                    // Transparent, which has A = 0.
                    if (!c.IsSystemColor && // not a system color
                        c.A >= 250 && // not transparent or translucent
                        brightness >= minBrightness && brightness <= maxBrightness && // brightness is in range
                        saturation >= minSaturation && saturation <= maxSaturation) // saturation is in range
                    {
                        // The KnownColor name is spaced out for display, for example
                        // DarkOliveGreen becomes "Dark Olive Green".
                        Items.Add(new ColorLabelComboItem(FormatAsSpacedText(kc), c));
                    }
                }
            }
            finally
            {
                this.EndUpdate();
            }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            e.DrawFocusRectangle();

            // Calculate square with of drawn color
            Int32 iSqrLength = (e.Bounds.Height - 10) / 2;

            // No item
            if (e.Index < 0 || this.Items[e.Index].GetType() != typeof(ColorLabelComboItem))
            {
                // Index -1, the edit area with nothing selected, or an item whose type is not
                // exactly ColorLabelComboItem gets only the control's Text, indented past where
                // the swatch would be.
                using (Brush b = new SolidBrush(e.ForeColor))
                {
                    e.Graphics.DrawString(this.Text,
                                    e.Font,
                                    b,
                                    e.Bounds.Left + 10 + 4, // Color bar with + spacing
                                    e.Bounds.Top);
                }
            }
            else
            {
                ColorLabelComboItem item = (ColorLabelComboItem)this.Items[e.Index];

                // A bold item gets its own Font, which is disposed after drawing; e.Font belongs
                // to the event and is left alone.
                Font drawFont = item.Bold ? new Font(e.Font, FontStyle.Bold) : e.Font;

                // iSqrLength centres the 10x10 swatch vertically: for a 16-pixel item, (16 - 10) /
                // 2 = 3, so the swatch spans top+3 to top+13.
                using (Brush b = new SolidBrush(item.Color))
                {
                    e.Graphics.FillRectangle(b,
                        e.Bounds.Left + 2,
                        e.Bounds.Top + iSqrLength,
                        10,
                        10);
                }

                // The outline is drawn after the fill so the black border stays on top of the
                // swatch color.
                e.Graphics.DrawRectangle(Pens.Black, e.Bounds.Left + 2, e.Bounds.Top + iSqrLength, 10, 10);

                using (Brush b = new SolidBrush(e.ForeColor))
                {
                    e.Graphics.DrawString(item.Text,
                                            drawFont,
                                            b,
                                            e.Bounds.Left + 10 + 4, // Color bar with + spacing
                                            e.Bounds.Top);
                }

                if (item.Bold)
                    drawFont.Dispose();

            }

            // The base call raises the DrawItem event for any external subscribers.
            base.OnDrawItem(e);
        }

        public static string FormatAsSpacedText(object value)
        {
            // Each capital letter is captured so the replacement can put a space before it.
            Regex rgx = new Regex("(?<startletter>[A-Z])", RegexOptions.Compiled);

            // The count of -1 replaces every match, and starting at index 1 skips the first
            // letter, so "DarkOliveGreen" becomes "Dark Olive Green" with no leading space. Enum
            // values use their member name, other values use ToString, and null returns null.
            return value == null ? null :
                rgx.Replace(value.GetType().IsEnum ? Enum.GetName(value.GetType(), value) : value.ToString(), " ${startletter}", -1, 1);
        }
    }
}
#pragma warning restore 0168
