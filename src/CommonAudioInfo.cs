/*
 * Plain holder for one audio entry that GetLizhiSounds fills from link attributes, with Duration
 * parsed as an int and the text fields preset to empty.
 */
using System.Windows.Forms;

namespace XimalayaAudioDownloader
{
    class CommonAudioInfo
    {
        public int Duration;
        public string Title;
        public string FilePath;
        public string ID;
        public string SirialName;

        public CommonAudioInfo()
        {
            this.Duration = 0;
            this.Title = "";
            this.FilePath = "";
            this.ID = "";
            this.SirialName = "";
        }

    }
}
