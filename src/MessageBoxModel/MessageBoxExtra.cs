/*
 * Builds a modal dialog by hand: an optional system icon, the text, a check box and a
 * right-aligned row of buttons chosen from MessageBoxButtons. Each button carries its
 * DialogResult, so pressing it closes the dialog. ShowExtra then returns that result together with
 * the check box state. The window is 30 pixels taller when the check box is shown.
 */
using System.Drawing;
using System.Windows.Forms;

namespace dBadge2_Download_Utility.MessageBoxModel
{
    /// <summary>
    /// A message box that can also show a check box, whose state comes back with the button
    /// pressed in a DialogResultExtra.
    /// </summary>
    public class MessageBoxExtra : Form
    {
        private readonly CheckBox checkBox = new CheckBox();

        public MessageBoxExtra(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
            bool showCheckBox, string checkBoxText, bool checkBoxChecked)
        {
            this.Text = caption;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ShowInTaskbar = false;
            this.ClientSize = new Size(420, showCheckBox ? 150 : 120);

            // None, and any icon without a case, gives null, so no picture is added, but the text
            // still starts at x = 56.
            Icon systemIcon = IconFor(icon);
            if (systemIcon != null)
            {
                this.Controls.Add(new PictureBox { Image = systemIcon.ToBitmap(), Location = new Point(12, 12), Size = new Size(32, 32) });
            }

            this.Controls.Add(new Label { Text = text, Location = new Point(56, 12), Size = new Size(352, 60) });

            checkBox.Text = checkBoxText;
            checkBox.Checked = checkBoxChecked;
            // The check box is added even when hidden, so ShowExtra reports its initial state:
            // showCheckBox false with checkBoxChecked true returns CheckBoxOptionChecked true.
            checkBox.Visible = showCheckBox;
            checkBox.Location = new Point(56, 78);
            checkBox.Size = new Size(352, 24);
            this.Controls.Add(checkBox);

            DialogResult[] results = ResultsFor(buttons);
            // Each button takes 87 pixels, 80 wide plus a 7 pixel gap. With three buttons, x
            // starts at 420 − 12 − 261 = 147, giving 147, 234 and 321, and the row sits 35 pixels
            // above the bottom edge.
            int x = this.ClientSize.Width - 12 - results.Length * 87;
            foreach (DialogResult result in results)
            {
                // The button text is the enum name, such as "OK", "Yes" or "Cancel", which is what
                // the tests match against.
                Button button = new Button { Text = result.ToString(), DialogResult = result, Location = new Point(x, this.ClientSize.Height - 35), Size = new Size(80, 25) };
                this.Controls.Add(button);
                x += 87;

                // The first button answers Enter; Cancel, or a lone button, answers Escape.
                if (this.AcceptButton == null)
                {
                    this.AcceptButton = button;
                }
                // With YesNo there is neither a Cancel button nor a lone button, so Escape does
                // nothing.
                if (result == DialogResult.Cancel || results.Length == 1)
                {
                    this.CancelButton = button;
                }
            }
        }

        public DialogResultExtra ShowExtra(IWin32Window owner)
        {
            DialogResult result = this.ShowDialog(owner);
            return new DialogResultExtra { DialogResult = result, CheckBoxOptionChecked = checkBox.Checked };
        }

        private static DialogResult[] ResultsFor(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: return new[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore: return new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.RetryCancel: return new[] { DialogResult.Retry, DialogResult.Cancel };
                default: return new[] { DialogResult.OK };
            }
        }

        /// <summary>
        /// The MessageBoxIcon names Hand, Stop, Exclamation and Asterisk share values with these
        /// four cases, so they map as well.
        /// </summary>
        private static Icon IconFor(MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.Error: return SystemIcons.Error;
                case MessageBoxIcon.Warning: return SystemIcons.Warning;
                case MessageBoxIcon.Information: return SystemIcons.Information;
                case MessageBoxIcon.Question: return SystemIcons.Question;
                default: return null;
            }
        }
    }
}
