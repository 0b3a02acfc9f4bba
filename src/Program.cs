/*
 * Entry point: runs the main window on an STA thread with visual styles.
 */
using System;
using System.Windows.Forms;

namespace XimalayaAudioDownloader
{
    static class Program
    {
        //程序入口
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
