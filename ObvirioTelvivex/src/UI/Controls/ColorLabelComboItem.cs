/*
 * An entry for a color-labelled combo box holding display text, a background color, a bold flag
 * and an arbitrary tag; list controls show it through ToString.
 */
using System.Drawing;

namespace Obvirio.Telvivex.UI.Controls
{
	public class ColorLabelComboItem
	{
		private bool bold;
		/// <summary>
		/// White unless a constructor or the Color setter supplies another value.
		/// </summary>
		private Color color = Color.White;
		private Color forecolor = Color.Transparent;
		private object tag;
		private string text;

		public ColorLabelComboItem()
		{ }

		public ColorLabelComboItem(string Text)
		{
			this.text = Text;
		}

		public ColorLabelComboItem(string Text, Color Color)
		{
			this.text = Text;
			this.color = Color;
		}

		public ColorLabelComboItem(string Text, Color Color, bool Bold)
		{
			this.text = Text;
			this.color = Color;
			this.bold = Bold;
		}

		public ColorLabelComboItem(string Text, Color Color, bool Bold, object Tag)
		{
			this.text = Text;
			this.color = Color;
			this.bold = Bold;
			this.tag = Tag;
		}

		public Color Color
		{
			get { return this.color; }
			set { this.color = value; }
		}

		public bool Bold
		{
			get { return this.bold; }
			set { this.bold = value; }
		}

		public object Tag
		{
			get { return this.tag; }
			set { this.tag = value; }
		}

		public string Text
		{
			get { return this.text; }
			set { this.text = value; }
		}

		public override string ToString()
		{
			// Returns the text as is, so an item built without text returns null here.
			return this.text;
		}
	}
}
