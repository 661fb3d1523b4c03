/*
 * A text box that lets through only top-row digits, numeric keypad digits and Backspace. OnKeyDown
 * records whether the pressed key is acceptable, and OnKeyPress, which fires after it for the same
 * keystroke, cancels the character when it is not.
 */
namespace MyControl
{
    class MyIntTextBox : System.Windows.Forms.TextBox
    {
        bool nonNumberEntered = false;

        protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
        {
            nonNumberEntered = false;
            if (e.KeyCode < System.Windows.Forms.Keys.D0 || e.KeyCode > System.Windows.Forms.Keys.D9)
            {
                if (e.KeyCode < System.Windows.Forms.Keys.NumPad0 || e.KeyCode > System.Windows.Forms.Keys.NumPad9)
                {
                    if (e.KeyCode != System.Windows.Forms.Keys.Back)
                    {
                        nonNumberEntered = true;
                    }
                }
            }
            // Any key pressed while Shift alone is held is refused as well, because Shift with a
            // number key produces a symbol.
            if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Shift)
            {
                nonNumberEntered = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnKeyPress(System.Windows.Forms.KeyPressEventArgs e)
        {
            if (nonNumberEntered == true)
            {
                // Stop the character from being entered into the control since it is non-numerical.
                e.Handled = true;
            }
            base.OnKeyPress(e);
        }
    }
}
