using System;
using System.Web.Script.Serialization;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using System.Linq;
using System.Diagnostics;
using System.Globalization;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        //-------------------------
        // Model management
        //-------------------------
        void NnPackModel(object sender, EventArgs e)
        {
            var s = nnCurrentSession;
            if (s == null) { StationMessageBox.Show("请先点击“新开模型”。", Text); return; }
            if (s.Collecting) { StationMessageBox.Show("请先停止当前数据收集，再打包模型。", Text); return; }
            if (s.TrainProcess != null) { StationMessageBox.Show("该模型正在后台训练中，请先点击“中断训练”再打包。", Text); return; }
            using (var ask = new StationForm())
            {
                ask.Text = "输入模型名";
                ask.ClientSize = new Size(460, 160);
                ask.StartPosition = FormStartPosition.CenterParent;
                ask.FormBorderStyle = FormBorderStyle.FixedDialog;
                ask.MaximizeBox = false;
                ask.MinimizeBox = false;
                var prompt = new Label { Text = "输入模型名", Bounds = new Rectangle(20, 16, 420, 26), Font = new Font("Microsoft YaHei UI", 12F) };
                var box = new TextBox { Text = s.Name, Bounds = new Rectangle(20, 50, 420, 32), Font = prompt.Font };
                var ok = new Button { Text = "打包模型", Bounds = new Rectangle(220, 104, 106, 38), DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "取消", Bounds = new Rectangle(336, 104, 104, 38), DialogResult = DialogResult.Cancel };
                ask.Controls.AddRange(new Control[] { prompt, box, ok, cancel });
                ask.AcceptButton = ok;
                ask.CancelButton = cancel;
                ApplyThemeToControl(ask, lightThemeActive);
                if (ask.ShowDialog(this) != DialogResult.OK) return;
                string n = box.Text.Trim();
                // The trimmed name must be non-empty and must contain no characters rejected in
                // file names. Otherwise the dialog result is discarded and s.Name stays unchanged.
                if (n.Length == 0 || n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                { ShowLargeMessage("输入模型名", "请输入有效的模型名。不能包含文件名禁止的字符。"); return; }
                s.Name = n;
            }
            // Checked before the metadata is written, so the notice reports whether trained
            // weights already existed in the session folder.
            bool hadModel = File.Exists(Path.Combine(s.Dir, "model.json"));
            try
            {
                var meta = new Dictionary<string, object> {
                    { "format", "nn_session_v1" }, { "name", s.Name }, { "status", "completed" },
                    { "created", s.Created.ToString("yyyy-MM-ddTHH:mm:ss") }, { "packed", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") },
                    { "dataset_count", Directory.Exists(NnSessionDataDir) ? Directory.GetFiles(NnSessionDataDir, "*.csv").Length : 0 } };
                // UTF-8 is written without a BOM. "created" is the model's creation time, "packed" the pack time.
                File.WriteAllText(NnSessionJson, new JavaScriptSerializer().Serialize(meta), new UTF8Encoding(false));
            }
            catch (Exception ex) { StationMessageBox.Show("打包失败：" + ex.Message, Text); return; }
            s.Packed = true;
            // Packing maps the state: 训练完成 becomes 已打包, 已中断 becomes 已打包（中断）, a packed state
            // stays as it is, and any other state becomes 已打包（未训练）.
            if (s.State == "训练完成") s.State = "已打包";
            else if (s.State == "已中断") s.State = "已打包（中断）";
            else if (!s.State.StartsWith("已打包", StringComparison.Ordinal)) s.State = "已打包（未训练）";
            NnRefreshSessions();
            NnUpdateSessionLabel();
            NnRefreshModels();
            ShowSuccessNotice("模型已打包：" + s.Name + (hadModel ? "（含训练好的模型，可在“模型推理”中选择加载）" : "（无训练模型，仅有数据集）"));
        }

        void NnDeleteSession(object sender, EventArgs e)
        {
            var s = nnSessionList.SelectedItem as NnSessionInfo;
            if (s == null) { StationMessageBox.Show("请先在左侧列表选择要删除的模型。", Text); return; }
            if (s.TrainProcess != null) { StationMessageBox.Show("该模型正在训练中，请先中断训练再删除。", Text); return; }
            if (StationMessageBox.Show("确定删除模型 " + s.Name + " ？（其全部数据、模型文件将被删除，不可恢复）",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The directory is removed before the session leaves the list. A failed delete leaves
            // both the list and the files as they were.
            try { Directory.Delete(s.Dir, true); }
            catch (Exception ex) { StationMessageBox.Show("删除失败：" + ex.Message, Text); return; }
            nnSessions.Remove(s);
            // If the deleted session was current, the last remaining session becomes current, or
            // none when the list is empty. NnSelectSession then reloads that session's settings
            // into the controls.
            if (nnCurrentSession == s) nnCurrentSession = nnSessions.Count > 0 ? nnSessions[nnSessions.Count - 1] : null;
            NnRefreshSessions();
            NnSelectSession(nnCurrentSession);
            NnRefreshModels();
        }

        void NnRefreshSessions()
        {
            if (nnSessionList == null || nnSessionList.IsDisposed) return;
            nnSessionList.Items.Clear();
            foreach (var s in nnSessions)
            {
                nnSessionList.Items.Add(s);
                // The list is rebuilt from nnSessions, and selection is reapplied only to the
                // current session. When there is no current session, nothing is selected.
                if (s == nnCurrentSession) nnSessionList.SelectedIndex = nnSessionList.Items.Count - 1;
            }
        }

        // Persists the CURRENT model's collection settings (input/output selections,
        // custom variables, Hz, dataset name) into that model, so switching models
        // (new / open) restores each model's own configuration.
        void NnSaveCollectConfig()
        {
            // Restoring a session's settings into the controls raises ItemCheck, TextChanged and
            // ValueChanged, which all call this method. Without this guard a half-restored control
            // state would be written back over the session's saved selections.
            if (nnRestoringConfig || nnCurrentSession == null) return;
            var s = nnCurrentSession;
            s.InputSel.Clear(); s.OutputSel.Clear();
            if (nnInputList != null)
                for (int i = 0; i < nnInputList.Items.Count; i++)
                    if (nnInputList.GetItemChecked(i))
                        s.InputSel.Add(((NnTrainColumnItem)nnInputList.Items[i]).Name);
            if (nnOutputList != null)
                for (int i = 0; i < nnOutputList.Items.Count; i++)
                    if (nnOutputList.GetItemChecked(i))
                        s.OutputSel.Add(((NnTrainColumnItem)nnOutputList.Items[i]).Name);
            s.CustomConsts.Clear();
            s.CustomConsts.AddRange(nnCollectConsts);
            if (nnHzBox != null) s.CollectHz = (double)nnHzBox.Value;
            if (nnDatasetNameBox != null) s.DatasetName = nnDatasetNameBox.Text;
        }

        // Switch the "current" model (the one opening/config/training apply to),
        // restoring its saved collection settings. No dialog is prompted here, so
        // opening an existing model never pops the new-model creation dialog.
        void NnSelectSession(NnSessionInfo session)
        {
            // Saves the outgoing session's settings before nnCurrentSession changes. After the
            // change they would be written into the wrong session. Reselecting the same session
            // skips the save.
            if (nnCurrentSession != null && nnCurrentSession != session)
                NnSaveCollectConfig();
            nnCurrentSession = session;
            NnUpdateSessionLabel();
            NnRefreshDatasetList();
            NnRefreshTrainSummary();
            NnRefreshTrainSets();
            NnPopulateTrainColumns();
            if (nnTrainOutput != null && !nnTrainOutput.IsDisposed)
                nnTrainOutput.Text = session == null || session.LogText.Length == 0
                    ? "训练日志显示在这里。" : session.LogText;
            if (nnTrainButton != null)
                nnTrainButton.Enabled = session == null || session.TrainProcess == null;
            if (nnInterruptButton != null)
                nnInterruptButton.Enabled = session != null && session.TrainProcess != null;
            if (nnProgressBar != null)
                nnProgressBar.Value = session == null ? 0 : (int)Math.Min(100, session.Progress);
            // Everything inside this try runs with saving switched off. The finally block always
            // switches it back on, so a throw here cannot leave later user edits unsaved.
            nnRestoringConfig = true;
            try
            {
                // Custom constants are loaded before NnRefreshInputList rebuilds the input list,
                // so their const_ entries exist when their checked state is applied below.
                nnCollectConsts.Clear();
                if (session != null) nnCollectConsts.AddRange(session.CustomConsts);
                NnRefreshInputList();
                if (nnOutputList != null)
                    for (int i = 0; i < nnOutputList.Items.Count; i++)
                        nnOutputList.SetItemChecked(i, session != null &&
                            session.OutputSel.Contains(((NnTrainColumnItem)nnOutputList.Items[i]).Name));
                if (nnInputList != null)
                    for (int i = 0; i < nnInputList.Items.Count; i++)
                        nnInputList.SetItemChecked(i, session != null &&
                            session.InputSel.Contains(((NnTrainColumnItem)nnInputList.Items[i]).Name));
                // NumericUpDown.Value throws when the stored rate is outside the box's 1 to 500
                // range. The exception is swallowed, so the box keeps its previous value instead
                // of aborting the restore. With no session the rate falls back to 20.
                if (nnHzBox != null) { try { nnHzBox.Value = (decimal)(session == null ? 20.0 : session.CollectHz); } catch { } }
                if (nnDatasetNameBox != null)
                    nnDatasetNameBox.Text = session == null ? "" : session.DatasetName;
            }
            finally { nnRestoringConfig = false; }
            if (nnCollectButton != null)
            {
                bool col = session != null && session.Collecting;
                nnCollectButton.Text = col ? "停止并保存" : "开始收集";
                SetButtonState(nnCollectButton, col ? "positive" : "normal");
                // This is reached only when nnCollectButton exists. It also assumes the other
                // collection controls built alongside it in BuildNnCollectTab are non-null.
                nnInputList.Enabled = nnOutputList.Enabled = nnDatasetNameBox.Enabled = nnHzBox.Enabled =
                    nnAddInputConst.Enabled = nnDelInputConst.Enabled = !col;
                if (nnStatus != null)
                {
                    if (col) { nnStatus.ForeColor = Color.Lime; nnStatus.Text = "● 正在收集… 已写 " + session.FramesWritten + " 帧"; }
                    else { nnStatus.ForeColor = Color.White; nnStatus.Text = "未开始收集"; }
                }
            }
        }

        void NnStopAllCollections(bool quiet)
        {
            // Iterates a snapshot, so NnStopSessionCollection may change Collecting or nnSessions
            // without breaking the enumeration.
            var collecting = new List<NnSessionInfo>();
            foreach (var s in nnSessions) if (s.Collecting) collecting.Add(s);
            foreach (var s in collecting) NnStopSessionCollection(s, quiet);
        }

        void NnUpdateSessionLabel()
        {
            if (nnSessionLabel == null || nnSessionLabel.IsDisposed) return;
            if (nnCurrentSession == null)
            { nnSessionLabel.Text = "当前模型：未开始（请先点击“新开模型”）"; return; }
            int cnt = Directory.Exists(NnSessionDataDir) ? Directory.GetFiles(NnSessionDataDir, "*.csv").Length : 0;
            string state = nnCurrentSession.State == "训练中"
                ? "　● 训练中 " + (int)Math.Min(100, nnCurrentSession.Progress) + "%" : "　" + nnCurrentSession.State;
            nnSessionLabel.Text = "当前模型：" + nnCurrentSession.Name + "　|　数据集 " + cnt + " 组" + state;
        }

        class NnSessionInfo
        {
            public string Name, Dir, State = "未训练", DatasetName = "", LogText = "";
            public bool Packed, Collecting;
            public int FramesWritten;
            public double CollectHz = 20, Progress;
            public List<string> InputSel = new List<string>(), OutputSel = new List<string>();
            public List<KeyValuePair<string, double>> CustomConsts = new List<KeyValuePair<string, double>>();
            public Process TrainProcess;
            public DateTime Created = DateTime.Now;
            // A running collection: its open CSV, its columns (inputs, then outputs) and the time of its last row.
            public StreamWriter Writer;
            public string DatasetFile;
            public List<string> Columns;
            public DateTime LastRow;
            public override string ToString() { return Name + "　" + State; }
        }

        // One selectable CSV column: a telemetry field, param_<key> for a board parameter or
        // const_<key> for a custom variable.
        class NnTrainColumnItem
        {
            public string Name, Text;
            public override string ToString() { return Text; }
        }

        readonly List<NnSessionInfo> nnSessions = new List<NnSessionInfo>();
        NnSessionInfo nnCurrentSession;
        bool nnRestoringConfig;
        readonly List<KeyValuePair<string, double>> nnCollectConsts = new List<KeyValuePair<string, double>>();
        Label nnSessionLabel, nnStatus, nnCollectDetectLabel, nnDatasetSummary, nnCurrentLibraryPath, nnSharedLibraryPath;
        StationListBox nnSessionList, nnDatasetList, nnSharedDatasetList;
        StationCheckedListBox nnInputList, nnOutputList;
        TextBox nnDatasetNameBox;
        NumericUpDown nnHzBox;
        Button nnCollectButton, nnAddInputConst, nnDelInputConst, nnRefreshList, nnRefreshParams,
            nnDeleteDataset, nnImportCsv, nnShareDataset, nnExportDataset;
        FlowLayoutPanel nnDatasetActions;
        ThemedTabControl nnDatasetLibraryTabs;
        // The training tab's controls: that tab is not part of this program, so they stay null.
        TextBox nnTrainOutput;
        Button nnTrainButton, nnInterruptButton;
        ProgressBar nnProgressBar;

        // The training and inference tabs are not part of this program: these refreshers have no
        // body, and C# drops their calls.
        partial void NnRefreshTrainSummary();
        partial void NnRefreshTrainSets();
        partial void NnPopulateTrainColumns();
        partial void NnRefreshModels();

        // Models live in NnRootDir/models/<name>/, their datasets in its data/*.csv.
        static string NnRootDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nn");
        string NnSessionDataDir { get { return nnCurrentSession == null ? null : Path.Combine(nnCurrentSession.Dir, "data"); } }
        string NnSessionJson { get { return Path.Combine(nnCurrentSession.Dir, "session.json"); } }
        string NnSharedDatasetDir { get { return Path.Combine(NnRootDir, "shared"); } }

        void NnNewSession(object sender, EventArgs e)
        {
            var answer = NnAskTexts("新开模型", "新开模型", new[] { "输入模型名" }, new[] { "模型_" + DateTime.Now.ToString("MMdd_HHmmss") });
            if (answer == null) return;
            string n = answer[0];
            if (n.Length == 0 || n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            { ShowLargeMessage("输入模型名", "请输入有效的模型名。不能包含文件名禁止的字符。"); return; }
            string dir = Path.Combine(NnRootDir, "models", n);
            if (Directory.Exists(dir)) { StationMessageBox.Show("已存在同名模型：" + n, Text); return; }
            try { Directory.CreateDirectory(Path.Combine(dir, "data")); }
            catch (Exception ex) { StationMessageBox.Show("新开模型失败：" + ex.Message, Text); return; }
            var s = new NnSessionInfo { Name = n, Dir = dir };
            nnSessions.Add(s);
            NnSelectSession(s);
            NnRefreshSessions();
        }

        // The dialogs of 新开模型 and of a custom variable: one labelled box for each prompt, then
        // OK and cancel. Returns the trimmed texts, or null on cancel.
        string[] NnAskTexts(string title, string okText, string[] prompts, string[] values)
        {
            using (var ask = new StationForm())
            {
                ask.Text = title;
                ask.ClientSize = new Size(460, 92 + 68 * prompts.Length);
                ask.StartPosition = FormStartPosition.CenterParent;
                ask.FormBorderStyle = FormBorderStyle.FixedDialog;
                ask.MaximizeBox = ask.MinimizeBox = false;
                var boxes = new TextBox[prompts.Length];
                for (int i = 0; i < prompts.Length; i++)
                {
                    var prompt = new Label { Text = prompts[i], Bounds = new Rectangle(20, 16 + 68 * i, 420, 26), Font = new Font("Microsoft YaHei UI", 12F) };
                    boxes[i] = new TextBox { Text = values[i], Bounds = new Rectangle(20, 50 + 68 * i, 420, 32), Font = prompt.Font };
                    ask.Controls.Add(prompt);
                    ask.Controls.Add(boxes[i]);
                }
                int buttonY = ask.ClientSize.Height - 56;
                var ok = new Button { Text = okText, Bounds = new Rectangle(220, buttonY, 106, 38), DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "取消", Bounds = new Rectangle(336, buttonY, 104, 38), DialogResult = DialogResult.Cancel };
                ask.Controls.AddRange(new Control[] { ok, cancel });
                ask.AcceptButton = ok;
                ask.CancelButton = cancel;
                ApplyThemeToControl(ask, lightThemeActive);
                return ask.ShowDialog(this) == DialogResult.OK ? boxes.Select(b => b.Text.Trim()).ToArray() : null;
            }
        }

        //-------------------------
        // Tab 1: data collection
        //-------------------------
        void BuildNnCollectTab(TabPage page)
        {
            nnInputList = new StationCheckedListBox { CheckOnClick = true, HorizontalScrollbar = true, Font = new Font("Microsoft YaHei UI", 12F) };
            nnOutputList = new StationCheckedListBox { CheckOnClick = true, HorizontalScrollbar = true, Font = new Font("Microsoft YaHei UI", 12F) };
            // ItemCheck is raised before the check changes, so the save runs after the event.
            nnInputList.ItemCheck += (s, e) => { if (!nnRestoringConfig) BeginInvoke((MethodInvoker)NnSaveCollectConfig); };
            nnOutputList.ItemCheck += (s, e) => { if (!nnRestoringConfig) BeginInvoke((MethodInvoker)NnSaveCollectConfig); };
            NnRefreshInputList();
            nnDatasetNameBox = new TextBox { Text = "", Font = new Font("Microsoft YaHei UI", 12F) };
            nnDatasetNameBox.TextChanged += (s, e) => { NnSaveCollectConfig(); };
            nnHzBox = D(20, 1, 500, 1, 0);
            nnHzBox.ValueChanged += (s, e) => { NnSaveCollectConfig(); };
            nnCollectButton = B("开始收集", NnStartCollection);
            nnStatus = L("未开始收集", 12, Color.Silver);
            nnStatus.AutoSize = false;   // keep the readable height assigned by the layout
            nnAddInputConst = B("＋ 添加自定义变量", (s, e) =>
            {
                string cn; double cv;
                if (!NnAskCustomValue(out cn, out cv)) return;
                // Custom variable names are unique keys. A duplicate is rejected rather than
                // overwriting the existing value.
                if (nnCollectConsts.Any(k => k.Key == cn))
                { StationMessageBox.Show("该自定义变量已存在：" + cn, Text); return; }
                // 自定义变量作为“输入参数”添加，写入收集的输入数据
                nnCollectConsts.Add(new KeyValuePair<string, double>(cn, cv));
                NnRefreshInputList();
                NnSaveCollectConfig();
                ShowSuccessNotice("已添加自定义变量：自定义 " + cn + " = " + cv + "（作为输入，随收集写入数据）");
            });
            SetButtonState(nnAddInputConst, "positive");
            nnDelInputConst = B("－ 删除选中自定义", (s, e) =>
            {
                var toRemove = new List<string>();
                for (int i = 0; i < nnInputList.Items.Count; i++)
                    if (nnInputList.GetItemChecked(i))
                    {
                        var it = (NnTrainColumnItem)nnInputList.Items[i];
                        // Only inputs named const_<key> are custom variables. Substring(6) drops
                        // that six-character prefix to recover the key, for example const_mass
                        // becomes mass. Checked telemetry fields are ignored.
                        if (it.Name.StartsWith("const_", StringComparison.Ordinal)) toRemove.Add(it.Name.Substring(6));
                    }
                if (toRemove.Count == 0)
                { StationMessageBox.Show("请先在输入列表中勾选要删除的自定义变量。", Text); return; }
                nnCollectConsts.RemoveAll(kv => toRemove.Contains(kv.Key));
                NnRefreshInputList();
                NnSaveCollectConfig();
                ShowSuccessNotice("已删除选中自定义变量。");
            });
            nnRefreshList = B("刷新列表", (s, e) => { NnRefreshInputList(); NnRefreshDatasetList(); });

            nnRefreshParams = B("刷新参数列表", (s, e) =>
            {
                NnRefreshInputList();
            });
            nnDeleteDataset = B("删除选中数据集", NnDeleteDataset);
            nnImportCsv = B("导入 CSV 到共享库", NnImportSharedCsv);
            nnShareDataset = B("发布到共享库", NnShareSelectedDataset);
            nnExportDataset = B("导出本地副本", NnExportSelectedDataset);

            nnDatasetActions = new FlowLayoutPanel
            {
                WrapContents = true,
                AutoScroll = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.Transparent
            };
            foreach (var button in new[] { nnRefreshList, nnImportCsv, nnShareDataset, nnExportDataset, nnDeleteDataset })
            {
                // The import button gets 186 px, the delete button 160 px and the rest 146 px.
                // Each is 46 px high with an 8 px gap to its right and below.
                button.Width = button == nnImportCsv ? 186 : (button == nnDeleteDataset ? 160 : 146);
                button.Height = 46;
                button.Margin = new Padding(0, 0, 8, 8);
                nnDatasetActions.Controls.Add(button);
            }
            nnDatasetList = new StationListBox { HorizontalScrollbar = true, IntegralHeight = false, Font = new Font("Microsoft YaHei UI", 12F) };
            nnSharedDatasetList = new StationListBox
            {
                HorizontalScrollbar = true,
                IntegralHeight = false,
                Font = new Font("Microsoft YaHei UI", 12F)
            };
            // Choosing an entry in one library switches the tab to that library: 0 is the current
            // library and 1 is the shared library.
            nnDatasetList.SelectedIndexChanged += (s, e) =>
            {
                // Prevent two active selections after the tab - and therefore
                // the visible list - changes.
                if (nnDatasetList.SelectedIndex >= 0 && nnDatasetLibraryTabs != null)
                    nnDatasetLibraryTabs.SelectedIndex = 0;
                NnUpdateDatasetActions();
            };
            nnSharedDatasetList.SelectedIndexChanged += (s, e) =>
            {
                if (nnSharedDatasetList.SelectedIndex >= 0 && nnDatasetLibraryTabs != null)
                    nnDatasetLibraryTabs.SelectedIndex = 1;
                NnUpdateDatasetActions();
            };
            nnDatasetSummary = L("训练数据集库", 11F, Color.White);
            nnDatasetSummary.AutoSize = false;
            nnDatasetSummary.Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold);
            nnDatasetLibraryTabs = new ThemedTabControl
            {
                Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold),
                ItemSize = new Size(150, 42),
                SizeMode = TabSizeMode.Fixed,
                DrawMode = TabDrawMode.OwnerDrawFixed
            };
            var currentLibraryPage = new TabPage("当前模型库") { BackColor = bg, Padding = new Padding(8) };
            var sharedLibraryPage = new TabPage("共享库") { BackColor = bg, Padding = new Padding(8) };
            nnCurrentLibraryPath = L("尚未开始模型", 11.5F, Color.FromArgb(145, 185, 210));
            nnCurrentLibraryPath.AutoSize = false;
            nnSharedLibraryPath = L(NnSharedDatasetDir, 11.5F, Color.FromArgb(145, 185, 210));
            nnSharedLibraryPath.AutoSize = false;
            var openCurrentLibrary = B("打开当前库目录", (s, e) => NnOpenDatasetDirectory(false));
            var openSharedLibrary = B("打开共享库目录", (s, e) => NnOpenDatasetDirectory(true));
            currentLibraryPage.Controls.Add(nnCurrentLibraryPath);
            currentLibraryPage.Controls.Add(openCurrentLibrary);
            currentLibraryPage.Controls.Add(nnDatasetList);
            sharedLibraryPage.Controls.Add(nnSharedLibraryPath);
            sharedLibraryPage.Controls.Add(openSharedLibrary);
            sharedLibraryPage.Controls.Add(nnSharedDatasetList);
            var currentLibraryLayout = new MethodInvoker(() =>
            {
                int width = currentLibraryPage.ClientSize.Width;
                int height = currentLibraryPage.ClientSize.Height;
                openCurrentLibrary.SetBounds(Math.Max(8, width - 198), 6, 190, 46);
                nnCurrentLibraryPath.SetBounds(8, 8, Math.Max(80, width - 214), 42);
                // Block geometry is used deliberately instead of Anchor/Dock.
                nnDatasetList.SetBounds(8, 58, Math.Max(80, width - 16),
                    Math.Max(60, height - 66));
            });
            var sharedLibraryLayout = new MethodInvoker(() =>
            {
                int width = sharedLibraryPage.ClientSize.Width;
                int height = sharedLibraryPage.ClientSize.Height;
                openSharedLibrary.SetBounds(Math.Max(8, width - 198), 6, 190, 46);
                nnSharedLibraryPath.SetBounds(8, 8, Math.Max(80, width - 214), 42);
                nnSharedDatasetList.SetBounds(8, 58, Math.Max(80, width - 16),
                    Math.Max(60, height - 66));
            });
            currentLibraryPage.Resize += (s, e) => currentLibraryLayout();
            sharedLibraryPage.Resize += (s, e) => sharedLibraryLayout();
            nnDatasetLibraryTabs.TabPages.Add(currentLibraryPage);
            nnDatasetLibraryTabs.TabPages.Add(sharedLibraryPage);
            nnDatasetLibraryTabs.DrawItem += (sender, e) => DrawUnifiedTab(nnDatasetLibraryTabs, e,
                e.Index == 0 ? Color.FromArgb(18, 151, 194) : Color.FromArgb(31, 158, 111));
            nnDatasetLibraryTabs.SelectedIndexChanged += (s, e) => NnUpdateDatasetActions();
            currentLibraryLayout();
            sharedLibraryLayout();

            var inCaption = Caption("选择输入参数（仅列实际回传字段）");   // caption for Input selection list
            var inNote = L("遥测量逐帧记录；板卡参数与自定义变量作为恒定输入。", 11.5F, Color.FromArgb(145, 185, 210));
            var outCaption = Caption("选择输出字段（多选）");
            inCaption.AutoSize = outCaption.AutoSize = inNote.AutoSize = false;
            inCaption.TextAlign = outCaption.TextAlign = inNote.TextAlign = ContentAlignment.MiddleLeft;

            nnCollectDetectLabel = L("", 11.5F, Color.FromArgb(145, 185, 210));
            nnCollectDetectLabel.AutoSize = false;
            var nameCaption = Caption("数据集名称");
            nameCaption.AutoSize = false;
            var hzCaption = Caption("采样频率(Hz)，≤链路帧率才抽稀");
            hzCaption.AutoSize = false;
            // Explicit bounds are applied on each resize instead of Dock/Anchor.
            page.Controls.Add(nnDatasetLibraryTabs);
            page.Controls.Add(nnDatasetSummary);
            page.Controls.Add(nnDatasetActions);
            page.Controls.Add(nnStatus);   // directly below Start button
            page.Controls.Add(nnCollectButton);
            page.Controls.Add(nnHzBox);
            page.Controls.Add(hzCaption);
            page.Controls.Add(nnDatasetNameBox);
            page.Controls.Add(nameCaption);
            page.Controls.Add(nnDelInputConst);
            page.Controls.Add(nnAddInputConst);
            page.Controls.Add(nnRefreshParams);
            page.Controls.Add(nnOutputList);
            page.Controls.Add(nnCollectDetectLabel);
            page.Controls.Add(outCaption);
            page.Controls.Add(nnInputList);
            page.Controls.Add(inNote);
            page.Controls.Add(inCaption);
            bool collectLayoutRunning = false;
            string collectLayoutKey = null;
            MethodInvoker layout = () =>
            {
                // Setting bounds and AutoScrollPosition below can raise Layout again, and this
                // flag stops that nested call.
                if (collectLayoutRunning) return;
                string key = page.Size + ":" + inCaption.Font.Height + ":" +
                    nnDatasetNameBox.Font.Height + ":" + nnRefreshParams.Font.Height;
                // Layout is redone only when the page size or one of the measured font heights has
                // changed. Otherwise repeated Layout events would each reset the scroll position.
                if (key == collectLayoutKey) return;
                // Setting AutoScrollPosition moves every child and can reenter Layout.
                Point savedScroll = page.AutoScrollPosition;
                // AutoScrollPosition reads back as negative offsets but must be assigned as
                // positive ones, so the saved position is negated before it is restored in
                // finally.
                Point scroll = new Point(-savedScroll.X, -savedScroll.Y);
                collectLayoutRunning = true;
                page.SuspendLayout();
                try
                {
                    // Scrolling to the origin first makes the SetBounds coordinates below absolute
                    // page positions rather than positions shifted by the current scroll.
                    page.AutoScrollPosition = Point.Empty;
                    int width = Math.Max(640, page.Width - 16);
                    int height = Math.Max(480, page.Height - 8);
                    // The width is split into three columns with 10 px gaps and 15 px margins. For
                    // example, width 1000 gives col 320, right 675 and rightWidth 310.
                    int col = (width - 40) / 3;
                    int right = 15 + 2 * (col + 10);
                    int rightWidth = width - right - 15;
                    int captionH = Math.Max(32, inCaption.Font.Height + 8);
                    int buttonH = Math.Max(44, nnRefreshParams.Font.Height + 18);
                    int firstRowY = 4 + captionH + 6;
                    // The two constant buttons are stacked full width when their readable widths
                    // plus the 8 px gap exceed a column. Otherwise each takes about half the
                    // column.
                    bool stackConstants = ReadableButtonWidth(nnAddInputConst) + ReadableButtonWidth(nnDelInputConst) + 8 > col;
                    int halfWidth = (col - 8) / 2;
                    inCaption.SetBounds(15, 4, col, captionH);
                    nnAddInputConst.SetBounds(15, firstRowY, stackConstants ? col : halfWidth, buttonH);
                    nnDelInputConst.SetBounds(stackConstants ? 15 : 23 + halfWidth, stackConstants ? nnAddInputConst.Bottom + 6 : firstRowY,
                        stackConstants ? col : col - halfWidth - 8, buttonH);
                    int secondColumnX = 15 + col + 10;
                    outCaption.SetBounds(secondColumnX, 4, col, captionH);
                    nnRefreshParams.SetBounds(secondColumnX, firstRowY,
                        Math.Min(col, Math.Max(180, ReadableButtonWidth(nnRefreshParams))), buttonH);
                    // The note starts below whichever button row is lower, so both left columns
                    // share one list top.
                    int noteY = Math.Max(nnDelInputConst.Bottom, nnRefreshParams.Bottom) + 8;
                    inNote.SetBounds(15, noteY, col, Math.Max(52, inNote.Font.Height * 2 + 8));
                    nnCollectDetectLabel.SetBounds(secondColumnX, noteY, col, inNote.Height);
                    int listY = inNote.Bottom + 8;
                    nnInputList.SetBounds(15, listY, col, Math.Max(180, height - listY - 12));
                    nnOutputList.SetBounds(secondColumnX, listY, col, nnInputList.Height);

                    nameCaption.SetBounds(right, 4, rightWidth, Math.Max(32, nameCaption.Font.Height + 8));
                    nnDatasetNameBox.SetBounds(right, nameCaption.Bottom + 6, rightWidth,
                        Math.Max(34, nnDatasetNameBox.PreferredHeight));
                    int hzCaptionY = nnDatasetNameBox.Bottom + 10;
                    int hzWidth = Math.Max(110, nnHzBox.MinimumSize.Width);
                    hzCaption.SetBounds(right, hzCaptionY, Math.Max(100, rightWidth - hzWidth - 10), Math.Max(44, hzCaption.Font.Height * 2 + 6));
                    nnHzBox.SetBounds(right + rightWidth - hzWidth, hzCaptionY + 4, hzWidth, nnHzBox.PreferredSize.Height);
                    nnCollectButton.SetBounds(right, Math.Max(hzCaption.Bottom, nnHzBox.Bottom) + 8, rightWidth, 46);

                    nnStatus.SetBounds(right, nnCollectButton.Bottom + 8, rightWidth, 46);
                    nnDatasetSummary.SetBounds(right, nnStatus.Bottom + 8, rightWidth, Math.Max(28, nnDatasetSummary.Font.Height + 6));
                    int actionsH = FlowContentHeight(nnDatasetActions, rightWidth);
                    int datasetListY = nnDatasetSummary.Bottom + 8;
                    // Actions are pinned to the bottom of the page, but never less than 140 px
                    // below the library tabs' top. The tabs then take the space in between, at
                    // least 100 px.
                    int actionsY = Math.Max(datasetListY + 140, height - actionsH - 12);
                    nnDatasetActions.SetBounds(right, actionsY, rightWidth, actionsH);
                    nnDatasetLibraryTabs.SetBounds(right, datasetListY, rightWidth, Math.Max(100, actionsY - datasetListY - 8));
                    // Two fixed-size tabs each take about half the control's client width, with at
                    // least 110 px each.
                    nnDatasetLibraryTabs.ItemSize = new Size(Math.Max(110, (nnDatasetLibraryTabs.ClientSize.Width - 6) / 2), 42);
                    // Explicit bounds need an explicit scroll range; otherwise the
                    // bottom buttons are clipped instead of scrolling.
                    page.AutoScroll = true;
                    // The scroll height covers the lower of the input list and the action buttons,
                    // plus a 12 px margin.
                    page.AutoScrollMinSize = new Size(0, Math.Max(nnInputList.Bottom, nnDatasetActions.Bottom) + 12);
                    collectLayoutKey = key;
                }
                finally
                {
                    // ResumeLayout(false) avoids an immediate layout pass. The scroll position is
                    // restored only after all bounds are set.
                    page.ResumeLayout(false);
                    page.AutoScrollPosition = scroll;
                    collectLayoutRunning = false;
                }
            };
            page.Resize += (s, e) => layout();
            page.Layout += (s, e) => layout();
            // Runs once immediately so the controls have bounds before the page is first resized.
            layout();
            NnRefreshDatasetList();
        }

        // Inputs: telemetry fields of the last frame, then board parameters, then custom variables.
        // Outputs: telemetry fields. Items that remain keep their checks.
        void NnRefreshInputList()
        {
            if (nnInputList == null) return;
            void Fill(CheckedListBox list, IEnumerable<NnTrainColumnItem> items)
            {
                var keep = list.CheckedItems.Cast<NnTrainColumnItem>().Select(i => i.Name).ToList();
                list.Items.Clear();
                foreach (var item in items) list.Items.Add(item, keep.Contains(item.Name));
            }
            var fields = telemetry.Keys.Select(k => new NnTrainColumnItem { Name = k, Text = "遥测 " + k }).ToList();
            Fill(nnInputList, fields
                .Concat(boardParams.Select(kv => new NnTrainColumnItem { Name = "param_" + kv.Key, Text = "板卡参数 " + kv.Key + " = " + kv.Value }))
                .Concat(nnCollectConsts.Select(kv => new NnTrainColumnItem { Name = "const_" + kv.Key, Text = "自定义 " + kv.Key + " = " + kv.Value })));
            Fill(nnOutputList, fields);
            if (nnCollectDetectLabel != null)
                nnCollectDetectLabel.Text = telemetry.Count == 0 ? "尚未收到遥测帧，请确认链路已连接。"
                    : "已检测到 " + telemetry.Count + " 个遥测字段、" + boardParams.Count + " 个板卡参数。";
        }

        bool NnAskCustomValue(out string name, out double value)
        {
            name = null;
            value = 0;
            var answer = NnAskTexts("添加自定义变量", "添加", new[] { "变量名", "数值" }, new[] { "", "" });
            if (answer == null) return false;
            if (answer[0].Length == 0 || !double.TryParse(answer[1], NumberStyles.Float,
                CultureInfo.InvariantCulture, out value))
            { ShowLargeMessage("添加自定义变量", "请输入变量名和有效的数值。"); return false; }
            name = answer[0];
            return true;
        }

        void NnStartCollection(object sender, EventArgs e)
        {
            var s = nnCurrentSession;
            if (s != null && s.Collecting) { NnStopSessionCollection(s, false); return; }
            if (s == null) { StationMessageBox.Show("请先点击“新开模型”。", Text); return; }
            if (s.InputSel.Count == 0 || s.OutputSel.Count == 0)
            { StationMessageBox.Show("请至少勾选一个输入参数和一个输出字段。", Text); return; }
            string n = nnDatasetNameBox.Text.Trim();
            if (n.Length == 0) n = "数据集_" + DateTime.Now.ToString("MMdd_HHmmss");
            if (n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            { ShowLargeMessage("数据集名称", "请输入有效的数据集名称。不能包含文件名禁止的字符。"); return; }
            string file = Path.Combine(NnSessionDataDir, n + ".csv");
            if (File.Exists(file)) { StationMessageBox.Show("该数据集已存在：" + n + "，请换一个名称。", Text); return; }
            var columns = s.InputSel.Concat(s.OutputSel).ToList();
            try
            {
                Directory.CreateDirectory(NnSessionDataDir);
                s.Writer = new StreamWriter(file, false, new UTF8Encoding(false));
                s.Writer.WriteLine(string.Join(",", columns));
            }
            catch (Exception ex) { StationMessageBox.Show("无法创建数据集：" + ex.Message, Text); return; }
            s.Columns = columns;
            s.DatasetFile = n + ".csv";
            s.FramesWritten = 0;
            s.LastRow = DateTime.MinValue;
            s.Collecting = true;
            NnSelectSession(s);
        }

        // Called for every telemetry frame: one row for each collecting model, at most one per 1/Hz s.
        void NnCollectFrame()
        {
            var now = DateTime.Now;
            foreach (var s in nnSessions)
            {
                if (!s.Collecting || (now - s.LastRow).TotalSeconds < 1.0 / s.CollectHz) continue;
                var row = s.Columns.Select(c =>
                {
                    double v;
                    bool found = c.StartsWith("param_", StringComparison.Ordinal) ? boardParams.TryGetValue(c.Substring(6), out v)
                        : c.StartsWith("const_", StringComparison.Ordinal) ? NnTryConst(s, c.Substring(6), out v)
                        : telemetry.TryGetValue(c, out v);
                    return found ? v.ToString("R", CultureInfo.InvariantCulture) : "";
                });
                s.Writer.WriteLine(string.Join(",", row));
                s.LastRow = now;
                s.FramesWritten++;
                if (s == nnCurrentSession && nnStatus != null) nnStatus.Text = "● 正在收集… 已写 " + s.FramesWritten + " 帧";
            }
        }

        static bool NnTryConst(NnSessionInfo s, string key, out double value)
        {
            int i = s.CustomConsts.FindIndex(kv => kv.Key == key);
            value = i >= 0 ? s.CustomConsts[i].Value : 0;
            return i >= 0;
        }

        void NnStopSessionCollection(NnSessionInfo s, bool quiet)
        {
            s.Collecting = false;
            if (s.Writer != null) { s.Writer.Dispose(); s.Writer = null; }
            if (quiet) return;
            ShowSuccessNotice("数据集已保存：" + s.Name + " / " + s.DatasetFile + "（" + s.FramesWritten + " 帧）");
            NnSelectSession(nnCurrentSession);
        }

        void NnRefreshDatasetList()
        {
            if (nnDatasetList == null) return;
            void Fill(ListBox list, string dir)
            {
                list.Items.Clear();
                if (dir != null && Directory.Exists(dir))
                    foreach (var f in Directory.GetFiles(dir, "*.csv").OrderBy(f => f)) list.Items.Add(Path.GetFileName(f));
            }
            Fill(nnDatasetList, NnSessionDataDir);
            Fill(nnSharedDatasetList, NnSharedDatasetDir);
            nnCurrentLibraryPath.Text = NnSessionDataDir ?? "尚未开始模型";
            nnSharedLibraryPath.Text = NnSharedDatasetDir;
            nnDatasetSummary.Text = "训练数据集库：当前模型 " + nnDatasetList.Items.Count + " 组，共享库 " + nnSharedDatasetList.Items.Count + " 组";
            NnUpdateSessionLabel();
            NnUpdateDatasetActions();
        }

        void NnUpdateDatasetActions()
        {
            if (nnDatasetLibraryTabs == null || nnShareDataset == null) return;
            bool shared = nnDatasetLibraryTabs.SelectedIndex == 1;
            // No two active selections: the list whose tab is not shown loses its selection.
            var hidden = shared ? nnDatasetList : nnSharedDatasetList;
            if (hidden.SelectedIndex >= 0) hidden.ClearSelected();
            nnShareDataset.Enabled = !shared && nnDatasetList.SelectedIndex >= 0;
            nnExportDataset.Enabled = nnDeleteDataset.Enabled = NnSelectedDatasetFile() != null;
        }

        // The dataset selected in the shown library, or null.
        string NnSelectedDatasetFile()
        {
            bool shared = nnDatasetLibraryTabs.SelectedIndex == 1;
            var list = shared ? nnSharedDatasetList : nnDatasetList;
            return list.SelectedIndex < 0 ? null : Path.Combine(shared ? NnSharedDatasetDir : NnSessionDataDir, (string)list.SelectedItem);
        }

        void NnDeleteDataset(object sender, EventArgs e)
        {
            string file = NnSelectedDatasetFile();
            if (file == null) { StationMessageBox.Show("请先选择要删除的数据集。", Text); return; }
            if (StationMessageBox.Show("确定删除数据集 " + Path.GetFileName(file) + " ？（不可恢复）",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try { File.Delete(file); }
            catch (Exception ex) { StationMessageBox.Show("删除失败：" + ex.Message, Text); return; }
            NnRefreshDatasetList();
            ShowSuccessNotice("已删除数据集：" + Path.GetFileName(file));
        }

        void NnShareSelectedDataset(object sender, EventArgs e)
        {
            if (nnCurrentSession == null || nnDatasetList.SelectedIndex < 0)
            { StationMessageBox.Show("请先在当前模型库中选择要发布的数据集。", Text); return; }
            NnCopyToShared(new[] { Path.Combine(NnSessionDataDir, (string)nnDatasetList.SelectedItem) }, "已发布到共享库：");
        }

        void NnImportSharedCsv(object sender, EventArgs e)
        {
            using (var open = new OpenFileDialog { Title = "导入 CSV 到共享库", Filter = "CSV 文件 (*.csv)|*.csv", Multiselect = true })
                if (open.ShowDialog(this) == DialogResult.OK) NnCopyToShared(open.FileNames, "已导入共享库：");
        }

        // Copies the files into the shared library; a name that already stands there is refused.
        void NnCopyToShared(string[] files, string notice)
        {
            var copied = new List<string>();
            foreach (var file in files)
            {
                string target = Path.Combine(NnSharedDatasetDir, Path.GetFileName(file));
                if (File.Exists(target)) { StationMessageBox.Show("共享库中已有同名数据集：" + Path.GetFileName(file), Text); continue; }
                try { Directory.CreateDirectory(NnSharedDatasetDir); File.Copy(file, target); copied.Add(Path.GetFileName(file)); }
                catch (Exception ex) { StationMessageBox.Show("复制失败：" + ex.Message, Text); }
            }
            NnRefreshDatasetList();
            if (copied.Count > 0) ShowSuccessNotice(notice + string.Join("、", copied));
        }

        void NnExportSelectedDataset(object sender, EventArgs e)
        {
            string file = NnSelectedDatasetFile();
            if (file == null) { StationMessageBox.Show("请先选择要导出的数据集。", Text); return; }
            using (var save = new SaveFileDialog { Title = "导出本地副本", Filter = "CSV 文件 (*.csv)|*.csv", FileName = Path.GetFileName(file) })
            {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                try { File.Copy(file, save.FileName, true); }
                catch (Exception ex) { StationMessageBox.Show("导出失败：" + ex.Message, Text); return; }
                ShowSuccessNotice("已导出本地副本：" + save.FileName);
            }
        }

        void NnOpenDatasetDirectory(bool shared)
        {
            string dir = shared ? NnSharedDatasetDir : NnSessionDataDir;
            if (dir == null) { StationMessageBox.Show("请先点击“新开模型”。", Text); return; }
            try
            {
                Directory.CreateDirectory(dir);
                Process.Start("explorer", "\"" + dir + "\"");
            }
            catch (Exception ex) { StationMessageBox.Show("无法打开目录：" + ex.Message, Text); }
        }
    }
}
