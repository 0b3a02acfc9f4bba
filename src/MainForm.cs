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

        public MainForm()
        {
            this.Text = "喜马拉雅音频下载器";
            this.ClientSize = new Size(900, 600);

            //网址和解析按钮
            UrlBox.SetBounds(10, 10, 790, 25);
            ParseButton.SetBounds(810, 8, 80, 27);
            ParseButton.Text = "解析";

            //保存目录和下载、列表按钮
            FolderBox.SetBounds(10, 45, 610, 25);
            FolderBox.Text = Path.Combine(Application.StartupPath, "Download");
            DownloadButton.SetBounds(630, 43, 80, 27);
            DownloadButton.Text = "开始下载";
            SaveListButton.SetBounds(720, 43, 80, 27);
            SaveListButton.Text = "保存列表";
            LoadListButton.SetBounds(810, 43, 80, 27);
            LoadListButton.Text = "导入列表";

            //专辑树
            SirialTree.SetBounds(10, 80, 180, 480);
            SirialTree.CheckBoxes = true;
            SirialTree.Nodes.Add("RootNode", "全部专辑");

            //下载列表
            DownloadList.SetBounds(200, 80, 690, 480);
            DownloadList.AllowUserToAddRows = false;
            CommonMethds.InitialDownloadList(DownloadList);

            //状态栏
            StateLabel.SetBounds(10, 570, 880, 20);
            StateLabel.Text = "就绪";

            this.Controls.AddRange(new Control[] { UrlBox, ParseButton, FolderBox, DownloadButton, SaveListButton, LoadListButton, SirialTree, DownloadList, StateLabel });
        }
    }
}
