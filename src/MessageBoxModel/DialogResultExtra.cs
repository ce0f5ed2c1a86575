using System.Windows.Forms;

namespace dBadge2_Download_Utility.MessageBoxModel
{
    /// <summary>
    /// The answer of a MessageBoxExtra: the button pressed and the state of its check box.
    /// </summary>
    public class DialogResultExtra
    {
        public DialogResult DialogResult { get; set; }

        public bool CheckBoxOptionChecked { get; set; }
    }
}
