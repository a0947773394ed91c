using System.Drawing;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    // The station's own controls: the dark theme's colours, no behaviour of their own.
    public class StationForm : Form
    {
        // The dark theme's window background and the background of its input fields and lists.
        public static readonly Color Background = Color.FromArgb(24, 30, 38), Field = Color.FromArgb(36, 44, 56);

        public StationForm()
        {
            BackColor = Background;
            ForeColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 10F);
        }
    }

    public static class StationMessageBox
    {
        public static DialogResult Show(string text, string caption)
        {
            return MessageBox.Show(text, caption);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }
    }

    public class StationCheckedListBox : CheckedListBox
    {
        public StationCheckedListBox() { BackColor = StationForm.Field; ForeColor = Color.White; }
    }

    public class StationListBox : ListBox
    {
        public StationListBox() { BackColor = StationForm.Field; ForeColor = Color.White; }
    }

    public class ThemedTabControl : TabControl
    {
        public ThemedTabControl() { BackColor = StationForm.Background; }
    }
}
