using System.Linq;
using System.Windows.Forms;
using Xunit;

// WinForms 在 Mono 下不宜多线程同时运行，测试逐个执行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XimalayaAudioDownloader
{
    public class MainFormTests
    {
        //J1：主窗口有九列的下载列表和专辑树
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
    }
}
