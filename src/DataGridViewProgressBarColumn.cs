/*
 * Grid column whose cells are DataGridViewProgressBarCell, so its rows show progress bars.
 */
using System.Windows.Forms;

namespace XimalayaAudioDownloader
{
    class DataGridViewProgressBarColumn : DataGridViewColumn
    {
        public DataGridViewProgressBarColumn() : base(new DataGridViewProgressBarCell()) // 构造函数   
        {
            this.CellTemplate = new DataGridViewProgressBarCell();
        }
    }
}
