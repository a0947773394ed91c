/*
 * Tests the dataset library, which consists of a model's own data folder and the shared folder
 * under the test root, shown in two list tabs. Files are written straight into those folders and
 * the lists refreshed. Publishing, importing, exporting, deleting and opening folders are then
 * driven through the buttons, with file dialogs answered by typing into their file name box. Files
 * for the import and export dialogs sit in Station.Files, a folder that outlasts each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WaterRocketGroundStation.Tests
{
    public class DatasetLibraryTests
    {
        /// <summary>
        /// Returns the Station undisposed, so callers own it through using.
        /// </summary>
        static Station WithDataset(string name)
        {
            var st = new Station();
            st.NewModel("m1");
            File.WriteAllText(Path.Combine(st.DataDir("m1"), name), "alt,vz\n1,2\n");
            st.Click("刷新列表");
            return st;
        }

        [Fact]
        public void PublishAndImportCopyIntoTheSharedLibraryButNotOverASameName()
        {
            using (var st = WithDataset("a.csv"))
            {
                string shared = Path.Combine(st.Root, "shared");
                st.Get<ListBox>("nnDatasetList").SelectedIndex = 0;
                st.Click("发布到共享库");
                // Publishing copies the file's bytes unchanged.
                Assert.Equal("alt,vz\n1,2\n", File.ReadAllText(Path.Combine(shared, "a.csv")));
                st.Get<ListBox>("nnDatasetList").SelectedIndex = 0;
                // A second publish under the same name is refused with a message.
                st.Press("OK").Click("发布到共享库");
                Assert.Equal("共享库中已有同名数据集：a.csv", st.Messages[0]);

                File.WriteAllText(Path.Combine(Station.Files, "b.csv"), "b");
                File.WriteAllText(Path.Combine(Station.Files, "c.csv"), "c");
                // The first answer moves the dialog into Files, and the second picks two files at
                // once in quoted form.
                st.Press("Open", Station.Files).Press("Open", "\"b.csv\" \"c.csv\"").Click("导入 CSV 到共享库");
                Assert.Equal(new[] { "a.csv", "b.csv", "c.csv" }, st.Get<ListBox>("nnSharedDatasetList").Items.Cast<string>());
                // The shared list is sorted, and the summary counts both folders.
                Assert.Equal("训练数据集库：当前模型 1 组，共享库 3 组", st.Get<Label>("nnDatasetSummary").Text);
            }
        }

        [Fact]
        public void ExportCopiesAndDeleteRemovesTheSelectedDataset()
        {
            using (var st = WithDataset("a.csv"))
            {
                string copy = Path.Combine(Station.Files, "copy.csv");
                // Files outlasts the test, so a copy from an earlier run is removed first.
                File.Delete(copy);
                st.Get<ListBox>("nnDatasetList").SelectedIndex = 0;
                st.Press("Save", copy).Click("导出本地副本");
                Assert.Equal("alt,vz\n1,2\n", File.ReadAllText(copy));
                st.Press("Yes").Click("删除选中数据集");
                Assert.False(File.Exists(Path.Combine(st.DataDir("m1"), "a.csv")));
                Assert.Empty(st.Get<ListBox>("nnDatasetList").Items);
                Assert.Equal("当前模型：m1　|　数据集 0 组　未训练", st.Get<Label>("nnSessionLabel").Text);
            }
        }

        [Fact]
        public void ActionsFollowTheSelectionOfTheShownLibrary()
        {
            using (var st = WithDataset("a.csv"))
            {
                var own = st.Get<ListBox>("nnDatasetList");
                var shared = st.Get<ListBox>("nnSharedDatasetList");
                Func<string, bool> enabled = name => st.Get<Button>(name).Enabled;
                Assert.False(enabled("nnShareDataset") || enabled("nnExportDataset") || enabled("nnDeleteDataset"));
                own.SelectedIndex = 0;
                st.Click("发布到共享库");
                own.SelectedIndex = 0;
                Assert.True(enabled("nnShareDataset") && enabled("nnExportDataset") && enabled("nnDeleteDataset"));
                // Selecting a shared item switches to the shared tab and clears the own selection.
                // Sharing is then disabled, while export and delete stay enabled.
                shared.SelectedIndex = 0;
                Assert.Equal(1, st.Get<TabControl>("nnDatasetLibraryTabs").SelectedIndex);
                Assert.Equal(-1, own.SelectedIndex);
                Assert.False(enabled("nnShareDataset"));
                Assert.True(enabled("nnExportDataset") && enabled("nnDeleteDataset"));
            }
        }

        [Fact]
        public void OpeningALibraryFolderCreatesItAndStartsExplorer()
        {
            using (var st = new Station())
            {
                st.Get<TabControl>("nnDatasetLibraryTabs").SelectedIndex = 1;
                string path = Environment.GetEnvironmentVariable("PATH");
                // With PATH pointing only at the test root, the launch fails and shows an error
                // message, but the folder is still created.
                Environment.SetEnvironmentVariable("PATH", st.Root);
                st.Press("OK").Click("打开共享库目录");
                Assert.True(Directory.Exists(Path.Combine(st.Root, "shared")));
                Assert.StartsWith("无法打开目录：", st.Messages[0]);
                // Prepends a stubs folder, given relative to the test's working directory, with a
                // colon as the list separator. The second click then adds no message.
                Environment.SetEnvironmentVariable("PATH", Path.GetFullPath("../../../../stubs") + ":" + path);
                st.Click("打开共享库目录");
                Environment.SetEnvironmentVariable("PATH", path);
                Assert.Single(st.Messages);
            }
        }
    }
}
