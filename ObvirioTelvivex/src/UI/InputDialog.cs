/*
 * Shows a modal prompt for one value, configured from an Options object, which the user types into
 * a text box or picks from a drop-down. The constructor sets the mode first, then shows only the
 * matching control and routes Value through it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace Obvirio.Telvivex.UI {
    public partial class InputDialog : Form {

        public class Options {
            public string Title { get; set; }
            public string Description { get; set; }
            public string ActionButtonLabel { get; set; }
            public InputModes InputMode { get; set; }
            public string DefaultValue { get; set; }
            public IEnumerable<string> Selections { get; set; }
            public enum InputModes { Text=1, Dropdown=2 };

        }

        InputDialog.Options.InputModes Mode;

        public InputDialog(Options options) {
            InitializeComponent();

            // Null option fields keep the designer text, except Description, which becomes empty.
            Text = options.Title ?? Text;
            uxLabel.Text = options.Description ?? "";
            uxOK.Text = options.ActionButtonLabel ?? uxOK.Text;
            Mode = options.InputMode;
            uxDropdownInput.Visible = Mode == Options.InputModes.Dropdown;
            uxTextInput.Visible = Mode != Options.InputModes.Dropdown;
            if ( Mode == InputDialog.Options.InputModes.Dropdown ) {
                // Selections are loaded only in Dropdown mode; in any other mode they are ignored.
                uxDropdownInput.Items.AddRange(options.Selections);
            }
            
            // Must come after Mode is set, since the Value setter writes to whichever control Mode
            // selects.
            Value = options.DefaultValue ?? "";
        }

        public Telerik.WinControls.UI.RadDropDownList DropdownInput { get { return uxDropdownInput; } }
        public Telerik.WinControls.UI.RadTextBox TextInput { get { return uxTextInput; } } 
        public string Value { 
            get {
                // Any mode other than Dropdown reads the text box, including an unset InputMode,
                // which is 0 and matches neither named mode.
                switch ( Mode) {
                    case Options.InputModes.Dropdown:
                        return uxDropdownInput.Text;
                    case Options.InputModes.Text:
                    default:
                        return uxTextInput.Text;
                }
            }
            set {
                switch ( Mode ) {
                    case Options.InputModes.Dropdown:
                        uxDropdownInput.Text = value;
                        break;
                    case Options.InputModes.Text:
                    default:
                        uxTextInput.Text = value;
                        break;
                }
            } }
    }
}
