/*
 * Builds the ground station's main window for neural-network data collection and feeds it live
 * telemetry. The constructor places a left column of model buttons and the model list beside a
 * single tab, binds a UDP socket to TelemetryPort, and starts a 10 ms Windows Forms timer that
 * drains the socket on the UI thread. Each datagram is parsed as JSON. Its numeric fields replace
 * telemetry, its "params" object replaces boardParams when present, and NnCollectFrame then runs.
 * The remaining helpers build themed buttons, labels, number boxes and tabs, and show notices and
 * a large message dialog. Closing the form calls NnStopAllCollections first, then stops the timer
 * and closes the socket.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        // The board sends its telemetry frames to this UDP port of this machine; tests may move it.
        static int TelemetryPort = 5005;
        /// <summary>
        /// Taken from the base form's dark background so that pages and themed controls match the
        /// window.
        /// </summary>
        readonly Color bg = Background;
        // There is no theme switch in this program.
        readonly bool lightThemeActive = false;
        readonly Label noticeLine;
        readonly UdpClient telemetryLink;
        // The last frame: its numeric top-level fields, and the board parameters last sent under "params".
        Dictionary<string, double> telemetry = new Dictionary<string, double>();
        Dictionary<string, double> boardParams = new Dictionary<string, double>();

        public MainFormV2()
        {
            Text = "水火箭地面站 — 神经网络数据收集";
            ClientSize = new Size(1440, 880);
            StartPosition = FormStartPosition.CenterScreen;
            nnSessionLabel = L("", 11F, Color.White);
            nnSessionLabel.AutoSize = false;
            nnSessionList = new StationListBox { HorizontalScrollbar = true, IntegralHeight = false, Font = new Font("Microsoft YaHei UI", 12F) };
            // This fires on every selection change, including changes made in code. The null check
            // skips a cleared selection, and the identity check stops a re-selection of the
            // current model from calling NnSelectSession again.
            nnSessionList.SelectedIndexChanged += (s, e) =>
            {
                var chosen = nnSessionList.SelectedItem as NnSessionInfo;
                if (chosen != null && chosen != nnCurrentSession) NnSelectSession(chosen);
            };
            var newButton = B("新开模型", NnNewSession);
            SetButtonState(newButton, "positive");
            var packButton = B("打包模型", NnPackModel);
            var deleteButton = B("删除模型", NnDeleteSession);
            var tabs = new ThemedTabControl
            {
                Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold),
                ItemSize = new Size(160, 42),
                SizeMode = TabSizeMode.Fixed,
                DrawMode = TabDrawMode.OwnerDrawFixed
            };
            var collectPage = new TabPage("数据收集") { BackColor = bg };
            tabs.TabPages.Add(collectPage);
            // The tabs are owner-drawn (see DrawMode above), so this handler paints every header
            // and gives the selected one the blue accent.
            tabs.DrawItem += (s, e) => DrawUnifiedTab(tabs, e, Color.FromArgb(18, 151, 194));
            BuildNnCollectTab(collectPage);
            noticeLine = L("", 11F, Color.FromArgb(120, 220, 150));
            noticeLine.AutoSize = false;
            Controls.AddRange(new Control[] { nnSessionLabel, newButton, packButton, deleteButton, nnSessionList, tabs, noticeLine });
            // Absolute layout: a 260-pixel left column at x = 12, the tabs from x = 284 (12 + 260
            // + 12 gap), and the notice line along the bottom. For an 880-pixel-high client the
            // list gets 880 - 256 = 624 pixels and ends at 834, just above the notice at 842.
            // Math.Max keeps the list at least 60 high and the tabs at least 640 by 480 when the
            // window shrinks.
            MethodInvoker layout = () =>
            {
                int width = ClientSize.Width, height = ClientSize.Height;
                nnSessionLabel.SetBounds(12, 8, width - 24, 34);
                newButton.SetBounds(12, 50, 260, 46);
                packButton.SetBounds(12, 102, 260, 46);
                deleteButton.SetBounds(12, 154, 260, 46);
                nnSessionList.SetBounds(12, 210, 260, Math.Max(60, height - 256));
                tabs.SetBounds(284, 50, Math.Max(640, width - 296), Math.Max(480, height - 96));
                noticeLine.SetBounds(12, height - 38, width - 24, 32);
            };
            Resize += (s, e) => layout();
            layout();
            // This runs after every control is added, because it walks the control tree and only
            // reaches children that already exist.
            ApplyThemeToControl(this, lightThemeActive);
            // Binding throws a SocketException if the port is already held, and the constructor
            // then fails.
            telemetryLink = new UdpClient(TelemetryPort);
            // A Windows Forms timer ticks on the UI thread, so ReadTelemetry can touch controls
            // and both dictionaries without locking.
            var poll = new Timer { Interval = 10 };
            poll.Tick += (s, e) => ReadTelemetry();
            poll.Start();
            // Collections are stopped while the socket is still open. FormClosed comes later and
            // then stops polling and releases the port.
            FormClosing += (s, e) => NnStopAllCollections(true);
            FormClosed += (s, e) => { poll.Stop(); telemetryLink.Close(); };
            NnSelectSession(null);
        }

        // Reads every waiting datagram on the UI thread; each is one JSON frame.
        void ReadTelemetry()
        {
            // Available is checked first because Receive blocks when nothing is waiting, which
            // would freeze the UI. The loop empties the queue, so a burst of frames is handled in
            // one tick.
            while (telemetryLink.Available > 0)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = telemetryLink.Receive(ref from);
                Dictionary<string, object> frame;
                // For a JSON object, JavaScriptSerializer returns a Dictionary<string, object>. A
                // top-level array or number fails the cast and ends in the catch, just like
                // malformed text.
                try { frame = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(data)); }
                catch (Exception) { continue; }   // not a frame: one bad datagram must not stop the link
                // The whole map is replaced, so a field missing from this frame disappears instead
                // of keeping its old value.
                telemetry = Numbers(frame);
                object p;
                // A frame without a "params" object leaves the previous board parameters in place.
                if (frame.TryGetValue("params", out p) && p is Dictionary<string, object>)
                    boardParams = Numbers((Dictionary<string, object>)p);
                NnCollectFrame();
            }
        }

        /// <summary>
        /// Keeps only entries whose value is a JSON number, which the serializer yields as int,
        /// long, decimal or double, and widens them to double. Strings, booleans, null, arrays and
        /// nested objects are dropped. For {"t":1,"alt":12.5,"params":{"mass":0.35}} the result is
        /// t = 1, alt = 12.5.
        /// </summary>
        static Dictionary<string, double> Numbers(Dictionary<string, object> values)
        {
            return values.Where(kv => kv.Value is int || kv.Value is long || kv.Value is decimal || kv.Value is double)
                .ToDictionary(kv => kv.Key, kv => Convert.ToDouble(kv.Value));
        }

        /// <summary>
        /// Every button starts flat and in the neutral colour. Being flat also keeps
        /// ApplyThemeToControl from recolouring it later.
        /// </summary>
        Button B(string text, EventHandler click)
        {
            var button = new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 11F),
                ForeColor = Color.White,
                UseVisualStyleBackColor = false
            };
            SetButtonState(button, "normal");
            button.Click += click;
            return button;
        }

        Label L(string text, float size, Color color)
        {
            return new Label { Text = text, AutoSize = true, Font = new Font("Microsoft YaHei UI", size), ForeColor = color, BackColor = Color.Transparent };
        }

        /// <summary>
        /// Object initializers assign in order, so Minimum and Maximum are set before Value.
        /// Setting Value first could throw ArgumentOutOfRangeException for a value outside the
        /// default range of 0 to 100.
        /// </summary>
        NumericUpDown D(decimal value, decimal min, decimal max, decimal increment, int decimals)
        {
            return new ReadableNumericUpDown
            {
                Minimum = min, Maximum = max, Increment = increment, DecimalPlaces = decimals, Value = value,
                Font = new Font("Microsoft YaHei UI", 12F),
                MinimumSize = new Size(110, 0)
            };
        }

        // Mono measures a NumericUpDown's preferred height as its border alone; the layout needs the box's height.
        class ReadableNumericUpDown : NumericUpDown
        {
            public override Size GetPreferredSize(Size proposedSize)
            {
                return new Size(Math.Max(MinimumSize.Width, base.GetPreferredSize(proposedSize).Width), PreferredHeight);
            }
        }

        Label Caption(string text)
        {
            var caption = L(text, 12F, Color.White);
            caption.Font = new Font(caption.Font, FontStyle.Bold);
            return caption;
        }

        /// <summary>
        /// Any state other than "positive" gets the neutral colour.
        /// </summary>
        void SetButtonState(Button button, string state)
        {
            button.BackColor = state == "positive" ? Color.FromArgb(31, 128, 90) : Color.FromArgb(52, 62, 78);
            button.FlatAppearance.BorderColor = Color.FromArgb(90, 110, 130);
        }

        static int ReadableButtonWidth(Button button)
        {
            // Measured text width plus 32 pixels of padding.
            return TextRenderer.MeasureText(button.Text, button.Font).Width + 32;
        }

        // Height of the panel's children when they wrap at the given width, margins included.
        static int FlowContentHeight(FlowLayoutPanel panel, int width)
        {
            // Lays the children out left to right and wraps them like a flow. Example at width 300
            // with three 100-pixel controls and 6 pixels of horizontal margin: each takes 106, and
            // the first two reach x = 212. The third would reach 318 > 300, so it wraps, and the
            // height is the first row's plus the second's. The x > 0 test keeps a control wider
            // than the panel on its own row instead of adding an empty row.
            int x = 0, y = 0, rowHeight = 0;
            foreach (Control c in panel.Controls)
            {
                int w = c.Width + c.Margin.Horizontal;
                if (x > 0 && x + w > width) { y += rowHeight; x = 0; rowHeight = 0; }
                x += w;
                rowHeight = Math.Max(rowHeight, c.Height + c.Margin.Vertical);
            }
            return y + rowHeight;
        }

        static void DrawUnifiedTab(TabControl tabs, DrawItemEventArgs e, Color accent)
        {
            // Unselected tabs get a dark grey fill and silver text, and the text is centred in the
            // tab's bounds.
            bool selected = e.Index == tabs.SelectedIndex;
            using (var fill = new SolidBrush(selected ? accent : Color.FromArgb(40, 48, 60)))
                e.Graphics.FillRectangle(fill, e.Bounds);
            TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, tabs.Font, e.Bounds,
                selected ? Color.White : Color.Silver, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        void ApplyThemeToControl(Control control, bool light)
        {
            if (control is Form || control is TabPage)
            {
                control.BackColor = light ? Color.WhiteSmoke : bg;
                control.ForeColor = light ? Color.Black : Color.White;
            }
            else if (control is TextBoxBase || control is ListBox || control is UpDownBase)
            {
                control.BackColor = light ? Color.White : Field;
                control.ForeColor = light ? Color.Black : Color.White;
            }
            else if (control is Button && ((Button)control).FlatStyle != FlatStyle.Flat)
                SetButtonState((Button)control, "normal");
            // Recurses into every child, so one call on the form themes the whole tree.
            foreach (Control child in control.Controls) ApplyThemeToControl(child, light);
        }

        void ShowSuccessNotice(string text)
        {
            // Replaces the previous notice rather than appending to it.
            noticeLine.Text = "✔ " + text;
        }

        void ShowLargeMessage(string title, string text)
        {
            using (var box = new StationForm())
            {
                box.Text = title;
                box.ClientSize = new Size(560, 220);
                box.StartPosition = FormStartPosition.CenterParent;
                box.FormBorderStyle = FormBorderStyle.FixedDialog;
                box.MaximizeBox = box.MinimizeBox = false;
                var ok = new Button { Text = "确定", Bounds = new Rectangle(436, 166, 104, 38), DialogResult = DialogResult.OK };
                box.Controls.Add(new Label { Text = text, Bounds = new Rectangle(20, 16, 520, 140), Font = new Font("Microsoft YaHei UI", 14F) });
                box.Controls.Add(ok);
                // AcceptButton lets Enter close the dialog, and the button's DialogResult closes
                // it on a click. The using block disposes the dialog once ShowDialog returns.
                box.AcceptButton = ok;
                ApplyThemeToControl(box, lightThemeActive);
                box.ShowDialog(this);
            }
        }
    }
}
