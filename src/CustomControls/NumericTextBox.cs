using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CustomControls
{
    /// <summary>
    /// A TextBox that accepts only the digits 0-9, whether typed or pasted.
    /// </summary>
    public class NumericTextBox : TextBox
    {
        public NumericTextBox()
        {
            DataObject.AddPastingHandler(this, OnPasting);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            if (!IsDigitsOnly(e.Text))
            {
                e.Handled = true;
            }
            base.OnPreviewTextInput(e);
        }

        /// <summary>
        /// The TextBox inserts a space from the key press without raising PreviewTextInput, so
        /// the space key is stopped here.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }

        private void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Null when the pasted data holds no text.
            string text = e.DataObject.GetData(DataFormats.UnicodeText, true) as string;
            if (text == null || !IsDigitsOnly(text))
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// ASCII digits only: char.IsDigit would also let through digits of other scripts, which
        /// int.Parse does not read.
        /// </summary>
        private static bool IsDigitsOnly(string text)
        {
            return text.All(c => c >= '0' && c <= '9');
        }
    }
}
