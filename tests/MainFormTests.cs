/*
 * Drives MainForm as a user would, with every site request answered by the FakeSites server on a
 * loopback port. The server starts once for the class, and the constructor points the default web
 * proxy at it before each test. The album and radio URLs and their audio files then resolve to its
 * small catalog. Helpers click through parses, read grid columns and tree nodes, and close message
 * boxes, and the assembly attribute makes the tests run one at a time.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using FakeSites;
using Xunit;

// WinForms 在 Mono 下不宜多线程同时运行，测试逐个执行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XimalayaAudioDownloader
{
    /// <summary>
    /// The static initializer of SitesPort starts the server once for all tests; port 0 lets the
    /// system pick a free port, which Start returns.
    /// </summary>
    public class MainFormTests
    {
        //网站替身：在空闲端口启动一次，代理指向它
        static readonly int SitesPort = SiteServer.Start(0);

        public MainFormTests()
        {
            // xUnit builds a new instance for each test, so this runs before every one. Requests
            // that use the default proxy, such as the WebClient in DownloadWritesCheckedRows, then
            // reach the local server whatever their host.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", SitesPort);
        }

        //像用户一样：显示主窗口，逐个粘贴网址并点击解析
        static MainForm Parse(params string[] urls)
        {
            // Each URL gets its own click, so rows from several pages pile up in one grid in the
            // order given; the caller disposes the form.
            MainForm form = new MainForm();
            form.Show();
            foreach (string url in urls)
            {
                form.UrlBox.Text = url;
                form.ParseButton.PerformClick();
            }
            return form;
        }

        static object[] Column(MainForm form, int index)
        {
            return form.DownloadList.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[index].Value).ToArray();
        }

        static string[] Sirials(MainForm form)
        {
            return form.SirialTree.Nodes["RootNode"].Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
        }

        static object[] Cells(MainForm form)
        {
            // All cells of all rows, flattened row by row, so two grids compare equal only with
            // the same values, types and order.
            return form.DownloadList.Rows.Cast<DataGridViewRow>().SelectMany(r => r.Cells.Cast<DataGridViewCell>().Select(c => c.Value)).ToArray();
        }

        //调用期间关掉弹出的消息框（Mono 的 MessageBoxForm），返回它的文字
        static string CloseMessageBox(Action call)
        {
            // Stays null when no box opens while call runs.
            string text = null;
            // A Forms timer ticks on the UI thread, so it can fire while a message box's modal
            // loop runs inside call. Every 100 ms it looks for Mono's MessageBoxForm, reads its
            // private msgbox_text field by reflection and closes the box so call can return.
            using (Timer timer = new Timer())
            {
                timer.Interval = 100;
                timer.Tick += (s, e) =>
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    if (box == null) return;
                    text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    box.Close();
                };
                timer.Start();
                call();
            }
            return text;
        }

        //主窗口有九列的下载列表和专辑树
        [Fact]
        public void MainFormHoldsDownloadListAndSirialTree()
        {
            using (MainForm form = new MainForm())
            {
                Assert.Equal(new[] { "选择", "专辑编号", "专辑名称", "文件名称", "下载地址", "时长", "文件大小", "平均速度", "下载进度" },
                    form.DownloadList.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
                Assert.Equal("全部专辑", form.SirialTree.Nodes["RootNode"].Text);
            }
        }

        //喜马拉雅专辑的三集加入列表，专辑加到专辑树
        [Fact]
        public void ParseAlbumListsItsTracks()
        {
            using (MainForm form = Parse(SiteServer.AlbumUrl))
            {
                // Duration is a string and progress an int, as AddAudioRow stores them; the file
                // name gets .m4a from the track URL.
                Assert.Equal(new object[] { true, "2000", "测试专辑", "第一集 开篇.m4a", "http://fdfs.xmcdn.com/group1/M00/30001.m4a", "125", "", "", 0 },
                    form.DownloadList.Rows[0].Cells.Cast<DataGridViewCell>().Select(c => c.Value));
                Assert.Equal(new object[] { "第一集 开篇.m4a", "第二集.m4a", "第三集.m4a" }, Column(form, 3));
                Assert.Equal("http://fdfs.xmcdn.com/group1/M00/30003.m4a", form.DownloadList.Rows[2].Cells[4].Value);
                Assert.Equal(new[] { "测试专辑" }, Sirials(form));
            }
        }

        //荔枝FM电台的两期加入列表，电台加到专辑树
        [Fact]
        public void ParseRadioListsItsTracks()
        {
            using (MainForm form = Parse(SiteServer.RadioUrl))
            {
                Assert.Equal(new object[] { "电台第一期.mp3", "电台第二期.mp3" }, Column(form, 3));
                Assert.Equal(new object[] { "600", "420" }, Column(form, 5));
                Assert.Equal(new[] { "测试电台" }, Sirials(form));
            }
        }

        //没有 sound_ids 的网页
        [Fact]
        public void ParseWrongAlbumShowsMessage()
        {
            // The server answers album 9 with a page lacking the sound_ids attribute, which only
            // album 2000 gets.
            using (MainForm form = Parse("http://www.ximalaya.com/1000/album/9"))
            {
                Assert.Equal("当前网址不正确", form.StateLabel.Text);
                Assert.Equal(0, form.DownloadList.Rows.Count);
            }
        }

        //下载选中的两集，文件与替身给出的字节相同，行里显示大小和 100 并取消选择；文件名里的斜杠换成 _
        [Fact]
        public void DownloadWritesCheckedRows()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            using (MainForm form = Parse(SiteServer.AlbumUrl))
            {
                // The slash checks that the file is saved in the folder as 第1_2集.m4a; unchecking
                // row 2 checks that it is skipped.
                form.DownloadList.Rows[1].Cells[3].Value = "第1/2集.m4a";
                form.DownloadList.Rows[2].Cells[0].Value = false;
                form.FolderBox.Text = folder;
                form.DownloadButton.PerformClick();
                string[] files = { "第一集 开篇.m4a", "第1_2集.m4a" };
                for (int i = 0; i < 2; i++)
                {
                    // The server builds audio bytes from the track ID alone, so a fresh fetch of
                    // the same URL gives the bytes the saved file should hold.
                    byte[] served = new WebClient().DownloadData((string)form.DownloadList.Rows[i].Cells[4].Value);
                    Assert.Equal(served, File.ReadAllBytes(Path.Combine(folder, files[i])));
                }
                // The server sends 440000 bytes for 30001 (30001 % 7 is 6, so 200000 + 6 × 40000)
                // and 200000 for 30002 (remainder 0). These are expected as 0.42MB and 0.19MB, and
                // row 2 keeps its empty size and 0 progress.
                Assert.Equal(new object[] { "0.42MB", "0.19MB", "" }, Column(form, 6));
                Assert.Equal(new object[] { 100, 100, 0 }, Column(form, 8));
                Assert.Equal(new object[] { false, false, false }, Column(form, 0));
                Assert.False(File.Exists(Path.Combine(folder, "第三集.m4a")));
            }
            Directory.Delete(folder, true);
        }

        //替身应答 404 的网址、写不了的文件，状态栏显示错误；出错的下载不占着连接，后面的照常下载
        [Fact]
        public void DownloadFailingUrlShowsError3()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            using (MainForm form = Parse(SiteServer.AlbumUrl, SiteServer.RadioUrl))
            {
                // A directory already named like the file makes writing each of the first two
                // files fail. Row 3 is the first radio item, given a URL the server answers with
                // 404, and row 4 is unchecked.
                Directory.CreateDirectory(Path.Combine(folder, "第一集 开篇.m4a"));
                Directory.CreateDirectory(Path.Combine(folder, "第二集.m4a"));
                form.DownloadList.Rows[3].Cells[4].Value = "http://cdn5.lizhi.fm/audio/404.mp3";
                form.DownloadList.Rows[4].Cells[0].Value = false;
                form.FolderBox.Text = folder;
                form.DownloadButton.PerformClick();
                Assert.Equal("网络连接超时，请检查网络连接后重试！(Error3)", form.StateLabel.Text);
                // Only row 2 succeeds and is unchecked, after two failed rows before it; rows 0, 1
                // and 3 stay checked and the label ends with the error text.
                Assert.Equal(new object[] { true, true, false, true, false }, Column(form, 0));
            }
            Directory.Delete(folder, true);
        }

        //进度为 50 的单元格左半画进度条，右半不画
        [Fact]
        public void ProgressCellPaintsItsBar()
        {
            using (MainForm form = Parse(SiteServer.RadioUrl))
            {
                form.DownloadList.Rows[0].Cells[8].Value = 50;
                // Column 8 is progress. The bar is sampled at mid height, 4 pixels in from each
                // side, to stay off the cell borders.
                Rectangle cell = form.DownloadList.GetCellDisplayRectangle(8, 0, false);
                using (Bitmap bitmap = new Bitmap(form.DownloadList.Width, form.DownloadList.Height))
                {
                    form.DownloadList.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    int y = cell.Y + cell.Height / 2;
                    Assert.Equal(Color.MediumTurquoise.ToArgb(), bitmap.GetPixel(cell.X + 4, y).ToArgb());
                    Assert.NotEqual(Color.MediumTurquoise.ToArgb(), bitmap.GetPixel(cell.Right - 4, y).ToArgb());
                }
            }
        }

        //保存的列表导入后行相同（含选择和进度），每个专辑在树里只出现一次
        [Fact]
        public void SavedListLoadsBack()
        {
            string path = Path.GetTempFileName();
            using (MainForm form = Parse(SiteServer.AlbumUrl, SiteServer.RadioUrl))
            using (MainForm loaded = new MainForm())
            {
                // Row 0 is changed so the round trip also covers a false check box, a size text
                // and an int progress.
                form.DownloadList.Rows[0].Cells[0].Value = false;
                form.DownloadList.Rows[0].Cells[6].Value = "0.42MB";
                form.DownloadList.Rows[0].Cells[8].Value = 100;
                Assert.Equal("保存下载列表成功！", CloseMessageBox(() => CommonMethds.DataGridView2Xml(form.DownloadList, path)));
                // A successful import shows no message box.
                Assert.Null(CloseMessageBox(() => CommonMethds.Xml2DataGridView(loaded.DownloadList, loaded.SirialTree, path)));
                Assert.Equal(Cells(form), Cells(loaded));
                Assert.Equal(new[] { "测试专辑", "测试电台" }, Sirials(loaded));
            }
            File.Delete(path);
        }

        //不是列表的文件
        [Fact]
        public void LoadWrongFileShowsMessage()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "不是列表");
            using (MainForm form = new MainForm())
            {
                Assert.Equal("错误的列表文件，请重新选择！", CloseMessageBox(() => CommonMethds.Xml2DataGridView(form.DownloadList, form.SirialTree, path)));
                Assert.Equal(0, form.DownloadList.Rows.Count);
            }
            File.Delete(path);
        }

        //取消或勾选专辑，只改变该专辑的音频
        [Fact]
        public void SirialNodeChecksItsRows()
        {
            using (MainForm form = Parse(SiteServer.AlbumUrl, SiteServer.RadioUrl))
            {
                TreeNode album = form.SirialTree.Nodes["RootNode"].Nodes[0];
                // Setting Checked raises AfterCheck at once, so the grid can be read straight
                // after. The first child is 测试专辑, which owns the first three rows; the radio rows
                // stay checked.
                album.Checked = false;
                Assert.Equal(new object[] { false, false, false, true, true }, Column(form, 0));
                album.Checked = true;
                Assert.Equal(new object[] { true, true, true, true, true }, Column(form, 0));
            }
        }

        //按序号取列表中的一项，从 1 数起
        [Fact]
        public void ItemByIndexGivesFirstAndLast()
        {
            // The tests expect 1-based indexes, with items separated by commas for one helper and
            // by } for the other.
            Assert.Equal("1", CommonMethds.getSoundIDByIndex("1,22,333", 1));
            Assert.Equal("333", CommonMethds.getSoundIDByIndex("1,22,333", 3));
            Assert.Equal("a", CommonMethds.getQingtingSoundByIndex("a}bb}ccc", 1));
            Assert.Equal("ccc", CommonMethds.getQingtingSoundByIndex("a}bb}ccc", 3));
        }
    }
}
