/*
 * Filters typed text so each keystroke must parse as an unsigned integer, and exposes the number
 * through the bindable Value dependency property.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace com.galnoria.iqFirmwareUpdate.Controls.Input {
    /// <summary>
    /// Interaction logic for PositiveIntegerTextBox.xaml
    /// </summary>
    public partial class PositiveIntegerTextBox : UserControl {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register ("Value", typeof(uint), typeof(PositiveIntegerTextBox));

        public uint Value {
            get { return (uint) GetValue (ValueProperty); }
            set { SetValue (ValueProperty, value); }
        }

        public PositiveIntegerTextBox() {
            InitializeComponent();

            this._textBox.PreviewTextInput += previewTextInput;
            // Makes this control the layout root's binding source, so bindings inside its XAML
            // resolve against Value.
            this.LayoutRoot.DataContext = this;
        }

        private void previewTextInput(object sender, TextCompositionEventArgs e) {
            uint dummy;

            // Each typed chunk is parsed on its own, e.g. "7" passes while "-" or "a" fails;
            // setting Handled drops that input.
            if (!uint.TryParse(e.Text, out dummy)) {
                e.Handled = true;
            }
        }
    }
}
