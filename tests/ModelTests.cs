/*
 * Tests model management in the main window: creating a model and its data folder, refusing bad
 * names, keeping each model's collection settings across switches, packing into session.json,
 * deleting, and the messages shown when no model exists. Model state is read and set through
 * reflection on the current session object via Station.Of and Station.Set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace WaterRocketGroundStation.Tests
{
    public class ModelTests
    {
        [Fact]
        public void NewModelGetsItsFolderAndBecomesCurrent()
        {
            using (var st = new Station())
            {
                st.NewModel("m1");
                // Each model gets models/<name>/data under the root, and the list and header show
                // it as untrained with no datasets.
                Assert.True(Directory.Exists(st.DataDir("m1")));
                Assert.Equal("m1　未训练", st.Get<ListBox>("nnSessionList").SelectedItem.ToString());
                Assert.Equal("当前模型：m1　|　数据集 0 组　未训练", st.Get<Label>("nnSessionLabel").Text);
            }
        }

        [Fact]
        public void NewModelRefusesEmptyInvalidAndExistingNames()
        {
            using (var st = new Station())
            {
                // Three refusals in order (blank, slash, then duplicate) each leave one message,
                // and only m1 is added.
                st.Type("  ").Press("确定").Click("新开模型");
                st.Type("a/b").Press("确定").Click("新开模型");
                st.NewModel("m1");
                st.Type("m1").Press("OK").Click("新开模型");
                Assert.Contains("不能包含文件名禁止的字符", st.Messages[0]);
                Assert.Equal("已存在同名模型：m1", st.Messages[2]);
                Assert.Single(st.Get<ListBox>("nnSessionList").Items);
            }
        }

        [Fact]
        public void SwitchingModelsRestoresEachModelsSettings()
        {
            using (var st = new Station())
            {
                // The frame supplies alt and vz, so the input list has two entries.
                st.Send("{\"alt\":1,\"vz\":2}");
                st.NewModel("m1");
                st.Get<NumericUpDown>("nnHzBox").Value = 5;
                st.Get<TextBox>("nnDatasetNameBox").Text = "run1";
                // The check comes last, so only the ItemCheck handler can save it.
                st.Get<CheckedListBox>("nnInputList").SetItemChecked(1, true);
                st.Pump();
                st.NewModel("m2");
                Assert.Empty(st.Get<CheckedListBox>("nnInputList").CheckedItems);
                // A new model starts with nothing checked and a rate of 20 Hz.
                Assert.Equal(20, st.Get<NumericUpDown>("nnHzBox").Value);
                // Selecting m1 again brings back its rate, dataset name and checked input.
                st.Get<ListBox>("nnSessionList").SelectedIndex = 0;
                Assert.Equal("m1", st.Of<string>(st.Current, "Name"));
                Assert.Equal(5, st.Get<NumericUpDown>("nnHzBox").Value);
                Assert.Equal("run1", st.Get<TextBox>("nnDatasetNameBox").Text);
                Assert.Equal(new[] { 1 }, st.Get<CheckedListBox>("nnInputList").CheckedIndices.Cast<int>());
            }
        }

        [Fact]
        public void PackWritesSessionJsonAndMapsTheState()
        {
            using (var st = new Station())
            {
                st.NewModel("m1");
                // A fixed creation time makes the "created" value exact.
                st.Set(st.Current, "Created", new DateTime(2020, 1, 2, 3, 4, 5));
                File.WriteAllText(Path.Combine(st.DataDir("m1"), "a.csv"), "x\n");
                // The pack dialog renames the model to p1, while session.json is read from the m1
                // folder.
                st.Type("p1").Click("打包模型");
                var json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                    File.ReadAllText(Path.Combine(st.Root, "models", "m1", "session.json")));
                Assert.Equal("nn_session_v1", json["format"]);
                Assert.Equal("p1", json["name"]);
                Assert.Equal("completed", json["status"]);
                Assert.Equal("2020-01-02T03:04:05", json["created"]);
                Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), (string)json["packed"]);
                Assert.Equal(1, json["dataset_count"]);
                Assert.Equal("p1　已打包（未训练）", st.Get<ListBox>("nnSessionList").Items[0].ToString());

                // Packing maps the state: a trained model becomes packed, an interrupted one
                // becomes packed (interrupted), and an untrained one is listed as packed
                // (untrained).
                st.Set(st.Current, "State", "训练完成");
                st.Type("p1").Click("打包模型");
                Assert.Equal("已打包", st.Of<string>(st.Current, "State"));
                st.Type("p2").Click("打包模型");
                Assert.Equal("p2　已打包", st.Get<ListBox>("nnSessionList").Items[0].ToString());
                Assert.Equal("当前模型：p2　|　数据集 1 组　已打包", st.Get<Label>("nnSessionLabel").Text);
                st.Set(st.Current, "State", "已中断");
                st.Type("p1").Click("打包模型");
                Assert.Equal("已打包（中断）", st.Of<string>(st.Current, "State"));
                // A blank name is refused, and the model keeps the name p1.
                st.Type("").Press("确定").Click("打包模型");
                Assert.Equal("p1", st.Of<string>(st.Current, "Name"));
            }
        }

        [Fact]
        public void DeleteRemovesTheFolderAndTheLastRemainingModelBecomesCurrent()
        {
            using (var st = new Station())
            {
                st.NewModel("m1");
                st.NewModel("m2");
                st.NewModel("m3");
                // Deleting the middle model removes its folder and leaves m3 current.
                st.Get<ListBox>("nnSessionList").SelectedIndex = 1;
                st.Press("Yes").Click("删除模型");
                Assert.False(Directory.Exists(Path.Combine(st.Root, "models", "m2")));
                Assert.Equal("m3", st.Of<string>(st.Current, "Name"));
                Assert.Equal(2, st.Get<ListBox>("nnSessionList").Items.Count);
            }
        }

        [Fact]
        public void WithoutAModelTheModelActionsSayWhatToDo()
        {
            using (var st = new Station())
            {
                // Each action without a model answers with a message. Delete asks for a selection
                // instead of a new model.
                st.Press("OK").Click("打包模型");
                st.Press("OK").Click("删除模型");
                st.Press("OK").Click("开始收集");
                st.Press("OK").Click("打开当前库目录");
                Assert.Equal(new[] { "请先点击“新开模型”。", "请先在左侧列表选择要删除的模型。", "请先点击“新开模型”。", "请先点击“新开模型”。" }, st.Messages);
            }
        }
    }
}
