/*
 * Builds the downloader's single window and wires its buttons and album tree to the helpers in
 * CommonMethds. Parsing adds one grid row per audio and one tree node per new album name, and
 * lizhi.fm addresses take a separate path. Downloading walks the grid and fetches each checked row
 * into the folder named in the folder box. Every handler relies on one column order: 0 is the
 * check box, 2 the album name, 3 the file name and 4 the URL.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace XimalayaAudioDownloader
{
    class MainForm : Form
    {
        internal TextBox UrlBox = new TextBox();
        internal Button ParseButton = new Button();
        internal TextBox FolderBox = new TextBox();
        internal Button DownloadButton = new Button();
        internal Button SaveListButton = new Button();
        internal Button LoadListButton = new Button();
        internal TreeView SirialTree = new TreeView();
        internal DataGridView DownloadList = new DataGridView();
        internal Label StateLabel = new Label();
        const string ListFilter = "下载列表 (*.xml)|*.xml";

        public MainForm()
        {
            this.Text = "喜马拉雅音频下载器";
            this.ClientSize = new Size(900, 600);

            //网址和解析按钮
            UrlBox.SetBounds(10, 10, 790, 25);
            ParseButton.SetBounds(810, 8, 80, 27);
            ParseButton.Text = "解析";
            ParseButton.Click += ParseButton_Click;

            //保存目录和下载、列表按钮
            FolderBox.SetBounds(10, 45, 610, 25);
            FolderBox.Text = Path.Combine(Application.StartupPath, "Download");
            DownloadButton.SetBounds(630, 43, 80, 27);
            DownloadButton.Text = "开始下载";
            DownloadButton.Click += DownloadButton_Click;
            SaveListButton.SetBounds(720, 43, 80, 27);
            SaveListButton.Text = "保存列表";
            SaveListButton.Click += SaveListButton_Click;
            LoadListButton.SetBounds(810, 43, 80, 27);
            LoadListButton.Text = "导入列表";
            LoadListButton.Click += LoadListButton_Click;

            //专辑树
            SirialTree.SetBounds(10, 80, 180, 480);
            SirialTree.CheckBoxes = true;
            SirialTree.Nodes.Add("RootNode", "全部专辑");
            SirialTree.AfterCheck += SirialTree_AfterCheck;

            //下载列表
            DownloadList.SetBounds(200, 80, 690, 480);
            // Without the placeholder new row, every row in Rows holds real values. The handlers
            // need this because they cast cell 0 to bool and call ToString on cells 2, 3 and 4.
            DownloadList.AllowUserToAddRows = false;
            CommonMethds.InitialDownloadList(DownloadList);

            //状态栏
            StateLabel.SetBounds(10, 570, 880, 20);
            StateLabel.Text = "就绪";

            this.Controls.AddRange(new Control[] { UrlBox, ParseButton, FolderBox, DownloadButton, SaveListButton, LoadListButton, SirialTree, DownloadList, StateLabel });
        }

        //解析网址，把音频加入下载列表
        private void ParseButton_Click(object sender, EventArgs e)
        {
            string url = UrlBox.Text.Trim();
            int count;
            if (url.Contains("lizhi.fm"))
            {
                CommonAudioInfo[] sounds = CommonMethds.GetLizhiSounds(url);
                if (sounds == null)
                {
                    StateLabel.Text = "当前网址不正确";
                    return;
                }
                foreach (CommonAudioInfo sound in sounds)
                    AddAudioRow(sound.ID, sound.SirialName, sound.Title, sound.FilePath, sound.Duration.ToString());
                count = sounds.Length;
            }
            else
            {
                string ids = CommonMethds.GetSoundIDs(url);
                // GetSoundIDs reports failure by returning this message text rather than null, so
                // the check must match the exact string. The test for an album page without
                // sound_ids expects this message and an empty grid.
                if (ids == "当前网址不正确")
                {
                    StateLabel.Text = ids;
                    return;
                }
                // IDs are fetched by a 1-based index (the tests expect
                // getSoundIDByIndex("1,22,333", 1) to give "1"), so i runs from 1 to count
                // inclusive. For the test album with IDs 30001, 30002 and 30003, the tests expect
                // three rows.
                count = CommonMethds.SoundsCount(ids) + 1;
                for (int i = 1; i <= count; i++)
                {
                    AudioInfo ai = CommonMethds.GetAudioInfo(CommonMethds.getSoundIDByIndex(ids, i));
                    AddAudioRow(ai.album_id, ai.album_title, ai.title, ai.play_path, ai.duration);
                }
            }
            StateLabel.Text = "共解析到" + count + "个音频";
        }

        //下载选中的音频到保存目录
        private void DownloadButton_Click(object sender, EventArgs e)
        {
            Directory.CreateDirectory(FolderBox.Text);
            // Each checked row is fetched from the URL in cell 4 to the name in cell 3, so a name
            // such as 第1/2集.m4a is saved as 第1_2集.m4a. The row and status label are passed to
            // DownloadFile. The tests expect a finished row to show its size and progress 100 and
            // be unchecked, while a failed one stays checked.
            foreach (DataGridViewRow row in DownloadList.Rows)
            {
                //文件名中不能用的字符（含路径分隔符）换成 _，文件只写在保存目录里
                if ((bool)row.Cells[0].Value)
                    CommonMethds.DownloadFile(row.Cells[4].Value.ToString(), Path.Combine(FolderBox.Text, string.Join("_", row.Cells[3].Value.ToString().Split(Path.GetInvalidFileNameChars()))), row, StateLabel);
            }
        }

        //保存下载列表
        private void SaveListButton_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = ListFilter;
                if (dialog.ShowDialog() == DialogResult.OK) CommonMethds.DataGridView2Xml(DownloadList, dialog.FileName);
            }
        }

        //导入下载列表
        private void LoadListButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = ListFilter;
                if (dialog.ShowDialog() == DialogResult.OK) CommonMethds.Xml2DataGridView(DownloadList, SirialTree, dialog.FileName);
            }
        }

        //勾选或取消专辑时，同样勾选或取消该专辑的音频
        private void SirialTree_AfterCheck(object sender, TreeViewEventArgs e)
        {
            foreach (DataGridViewRow row in DownloadList.Rows)
            {
                // Rows match by album name text, not by ID, so albums that share a name change
                // together. Checking the root node changes only rows whose album name equals its
                // text and leaves the child nodes as they are.
                if (row.Cells[2].Value.ToString() == e.Node.Text) row.Cells[0].Value = e.Node.Checked;
            }
        }

        //添加一行到下载列表，专辑名称加到专辑树
        private void AddAudioRow(string sirialID, string sirialName, string title, string url, string duration)
        {
            // Cells follow the column order set by InitialDownloadList. The file name takes its
            // extension from the URL, so 第二集 with .../30002.m4a becomes 第二集.m4a. Size and speed
            // start empty and progress starts at 0.
            DownloadList.Rows.Add(true, sirialID, sirialName, title + Path.GetExtension(url), url, duration, "", "", 0);
            // Only one node is kept per album name, so adding the same album again adds rows but
            // no second node. The new node starts checked to match the rows just added as checked.
            if (!CommonMethds.haveNodeInTreeView(SirialTree, sirialName))
            {
                TreeNode node = new TreeNode(sirialName);
                node.Checked = true;
                SirialTree.Nodes["RootNode"].Nodes.Add(node);
            }
        }
    }
}
