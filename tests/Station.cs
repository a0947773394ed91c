using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WaterRocketGroundStation.Tests
{
    // The real main window on a temporary model folder and a test UDP port; its dialogs are
    // answered from a Windows Forms timer, in the order they were queued.
    sealed class Station : IDisposable
    {
        const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        const int Port = 5105;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "nn_test_" + Guid.NewGuid().ToString("N"));
        // Mono's file dialogs reopen the last folder they showed, so the files they see stay in one lasting folder.
        public static readonly string Files = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nn_test_files")).FullName;
        public readonly MainFormV2 Form;
        public readonly List<string> Messages = new List<string>();
        readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };

        public Station()
        {
            typeof(MainFormV2).GetField("NnRootDir", Members).SetValue(null, Root);
            typeof(MainFormV2).GetField("TelemetryPort", Members).SetValue(null, Port);
            Form = new MainFormV2();
            Form.Show();
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != Form && f.Visible);
                if (dialog == null) return;
                // A dialog that is not the awaited one is closed, so a failing test cannot hang.
                try { answers.Dequeue()(dialog); }
                catch (Exception ex) { Messages.Add("unexpected: " + TextOf(dialog) + " " + ex.Message); dialog.Close(); }
            };
            timer.Start();
            Pump();
        }

        public T Get<T>(string field) { return (T)typeof(MainFormV2).GetField(field, Members).GetValue(Form); }
        public object Current { get { return Get<object>("nnCurrentSession"); } }
        public T Of<T>(object session, string field) { return (T)session.GetType().GetField(field).GetValue(session); }
        public void Set(object session, string field, object value) { session.GetType().GetField(field).SetValue(session, value); }
        public string DataDir(string model) { return Path.Combine(Root, "models", model, "data"); }

        // Clicks the button of that text; the dialogs it opens take the answers queued before.
        public void Click(string text)
        {
            All<Button>(Form).First(b => b.Text == text).PerformClick();
            Pump();
            Assert.Empty(answers);
        }

        // The next dialog gets these texts in its boxes, then OK.
        public Station Type(params string[] texts)
        {
            answers.Enqueue(d =>
            {
                var boxes = All<TextBox>(d).ToList();
                for (int i = 0; i < texts.Length; i++) boxes[i].Text = texts[i];
                ((Button)d.AcceptButton).PerformClick();
            });
            return this;
        }

        // The next dialog's text is kept in Messages, and it is answered with the button of that
        // text; a file dialog gets the file name first.
        public Station Press(string button, string fileName = null)
        {
            answers.Enqueue(d =>
            {
                Messages.Add(TextOf(d));
                if (fileName != null)
                {
                    var label = All<Label>(d).First(l => l.Text == "File name:");
                    All<ComboBox>(d).First(c => c.Top == label.Top).Text = fileName;
                }
                All<Button>(d).First(b => b.Text == button).PerformClick();
            });
            return this;
        }

        public void NewModel(string name) { Type(name).Click("新开模型"); }

        public void Send(string frame)
        {
            using (var link = new UdpClient())
            {
                var data = Encoding.UTF8.GetBytes(frame);
                link.Send(data, data.Length, "127.0.0.1", Port);
            }
            Pump(40);
        }

        public void Pump(int milliseconds = 100)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            do { Application.DoEvents(); Thread.Sleep(5); } while (DateTime.Now < end);
        }

        static string TextOf(Form dialog)
        {
            var field = dialog.GetType().GetField("msgbox_text", Members);
            return field != null ? (string)field.GetValue(dialog) : string.Join(" ", All<Label>(dialog).Select(l => l.Text));
        }

        public static IEnumerable<T> All<T>(Control parent) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (var inner in All<T>(c)) yield return inner;
            }
        }

        public void Dispose()
        {
            if (!Form.IsDisposed) Form.Close();
            timer.Dispose();
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
    }
}
