/*
 * Tests telemetry-driven data collection against the real main window through the Station helper.
 * Frames are sent as UDP datagrams built from one JSON template. The field lists are checked or
 * read back, and collection is started and stopped through the window's buttons. The resulting CSV
 * files are then read from the model's data folder. Each test creates its Station in a fresh
 * temporary root.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WaterRocketGroundStation.Tests
{
    public class CollectionTests
    {
        /// <summary>
        /// Doubled braces escape literal braces for string.Format. {0} is the t value, while alt,
        /// vz and the board parameter mass stay fixed, so the expected CSV rows are known in
        /// advance.
        /// </summary>
        const string Frame = "{{\"t\":{0},\"alt\":12.5,\"vz\":-4.25,\"params\":{{\"mass\":0.35}}}}";

        /// <summary>
        /// Items are matched by their public Name field, which holds the column name, not by their
        /// displayed text. Pump lets the check's event handlers run before the caller continues.
        /// </summary>
        static void Check(Station st, string list, string column)
        {
            var box = st.Get<CheckedListBox>(list);
            for (int i = 0; i < box.Items.Count; i++)
                if (box.Items[i].GetType().GetField("Name").GetValue(box.Items[i]).Equals(column)) box.SetItemChecked(i, true);
            st.Pump();
        }

        [Fact]
        public void FieldListsShowWhatTheLinkSent()
        {
            using (var st = new Station())
            {
                // Before any frame arrives, the detection label reports that none has been
                // received.
                Assert.StartsWith("尚未收到遥测帧", st.Get<Label>("nnCollectDetectLabel").Text);
                st.NewModel("m1");
                st.Type("k", "1.5").Click("＋ 添加自定义变量");
                st.Send(string.Format(Frame, 1));
                st.Click("刷新参数列表");
                var inputs = st.Get<CheckedListBox>("nnInputList").Items.Cast<object>().Select(i => i.ToString());
                // Inputs list the telemetry fields in frame order, then board parameters with
                // their values, then custom variables. Outputs hold only the three telemetry
                // fields.
                Assert.Equal(new[] { "遥测 t", "遥测 alt", "遥测 vz", "板卡参数 mass = 0.35", "自定义 k = 1.5" }, inputs);
                Assert.Equal(3, st.Get<CheckedListBox>("nnOutputList").Items.Count);
                Assert.Equal("已检测到 3 个遥测字段、1 个板卡参数。", st.Get<Label>("nnCollectDetectLabel").Text);
            }
        }

        [Fact]
        public void CustomVariablesAreAddedRefusedAndDeleted()
        {
            using (var st = new Station())
            {
                st.NewModel("m1");
                st.Type("k", "1.5").Click("＋ 添加自定义变量");
                // Each refused entry opens a message box that Press answers. The duplicate k
                // produces the first recorded message.
                st.Type("k", "2").Press("OK").Click("＋ 添加自定义变量");
                st.Type("x", "abc").Press("确定").Click("＋ 添加自定义变量");
                st.Type("", "1").Press("确定").Click("＋ 添加自定义变量");
                Assert.Equal("该自定义变量已存在：k", st.Messages[0]);
                Assert.Single(st.Get<CheckedListBox>("nnInputList").Items);
                // With nothing checked, the delete button only shows a message. After const_k is
                // checked, it removes both the list entry and the model's CustomConsts entry.
                st.Press("OK").Click("－ 删除选中自定义");
                Check(st, "nnInputList", "const_k");
                st.Click("－ 删除选中自定义");
                Assert.Empty(st.Get<CheckedListBox>("nnInputList").Items);
                Assert.Empty(st.Of<System.Collections.IList>(st.Current, "CustomConsts"));
            }
        }

        [Fact]
        public void CollectionWritesTheCheckedColumnsAtTheChosenRate()
        {
            using (var st = new Station())
            {
                st.NewModel("m1");
                st.Type("k", "1.5").Click("＋ 添加自定义变量");
                st.Send(string.Format(Frame, 0));
                st.Click("刷新参数列表");
                st.Get<NumericUpDown>("nnHzBox").Value = 500;
                st.Get<TextBox>("nnDatasetNameBox").Text = "fast";
                // Board parameter and custom variable columns are named param_ and const_ followed
                // by their name.
                foreach (var column in new[] { "alt", "param_mass", "const_k" }) Check(st, "nnInputList", column);
                // The last click before the start is saved only after its ItemCheck event.
                Check(st, "nnOutputList", "vz");
                st.Click("开始收集");
                // At 500 Hz, each of the four frames, about 40 ms apart through Send, gets a row.
                for (int t = 1; t <= 4; t++) st.Send(string.Format(Frame, t));
                Assert.Equal("● 正在收集… 已写 4 帧", st.Get<Label>("nnStatus").Text);
                Assert.False(st.Get<CheckedListBox>("nnInputList").Enabled);
                st.Click("停止并保存");
                // The header lists the inputs in list order, then the output, and each row repeats
                // the fixed values.
                Assert.Equal(new[] { "alt,param_mass,const_k,vz" }.Concat(Enumerable.Repeat("12.5,0.35,1.5,-4.25", 4)),
                    File.ReadAllLines(Path.Combine(st.DataDir("m1"), "fast.csv")));

                st.Get<NumericUpDown>("nnHzBox").Value = 2;
                st.Get<TextBox>("nnDatasetNameBox").Text = "slow";
                st.Click("开始收集");
                // At 2 Hz, the six frames all arrive within roughly a quarter of a second and
                // yield only one row after the header.
                for (int t = 1; t <= 6; t++) st.Send(string.Format(Frame, t));
                st.Click("停止并保存");
                Assert.Equal(2, File.ReadAllLines(Path.Combine(st.DataDir("m1"), "slow.csv")).Length);
                Assert.Equal("开始收集", st.Get<Button>("nnCollectButton").Text);
                Assert.Equal("未开始收集", st.Get<Label>("nnStatus").Text);
            }
        }

        [Fact]
        public void CollectionRefusesMissingColumnsAndBadOrUsedNames()
        {
            using (var st = new Station())
            {
                st.NewModel("m1");
                st.Send(string.Format(Frame, 0));
                st.Click("刷新参数列表");
                // The first start has nothing checked, the second uses a name with a slash, and
                // the third names a file that already exists. Each is refused with a message.
                st.Press("OK").Click("开始收集");
                Check(st, "nnInputList", "alt");
                Check(st, "nnOutputList", "vz");
                st.Get<TextBox>("nnDatasetNameBox").Text = "a/b";
                st.Press("确定").Click("开始收集");
                File.WriteAllText(Path.Combine(st.DataDir("m1"), "used.csv"), "");
                st.Get<TextBox>("nnDatasetNameBox").Text = "used";
                st.Press("OK").Click("开始收集");
                Assert.Equal("请至少勾选一个输入参数和一个输出字段。", st.Messages[0]);
                Assert.Contains("不能包含文件名禁止的字符", st.Messages[1]);
                Assert.StartsWith("该数据集已存在：used", st.Messages[2]);
                Assert.False(st.Of<bool>(st.Current, "Collecting"));
            }
        }

        [Fact]
        public void ClosingTheWindowSavesEveryCollection()
        {
            using (var st = new Station())
            {
                // Sent before any model exists, so the fields are already detected when each model
                // is created.
                st.Send(string.Format(Frame, 0));
                foreach (var model in new[] { "m1", "m2" })
                {
                    st.NewModel(model);
                    Check(st, "nnInputList", "t");
                    Check(st, "nnOutputList", "alt");
                    st.Click("开始收集");
                }
                // Creating m3 leaves m1 and m2 collecting in the background, and the new model
                // shows itself as not collecting.
                st.NewModel("m3");
                Assert.Equal("未开始收集", st.Get<Label>("nnStatus").Text);
                st.Send(string.Format(Frame, 7));
                // Closing saves both background collections. Each file holds only the frame with t
                // = 7, the one sent after their starts.
                st.Form.Close();
                foreach (var model in new[] { "m1", "m2" })
                    Assert.Equal(new[] { "t,alt", "7,12.5" }, File.ReadAllLines(Directory.GetFiles(st.DataDir(model))[0]));
            }
        }
    }
}
