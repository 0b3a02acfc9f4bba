/*
 * Static helpers behind the downloader's grid and network work. InitialDownloadList creates nine
 * columns whose indices 0 to 8 are then used by position in DownloadFile, DataGridView2Xml and
 * Xml2DataGridView, so all four must agree on that order. Page text comes from GetWebClient or
 * GetHttpWebRequest and is mined by GetHtmlAttr or split by the index helpers. DownloadFile
 * streams a file to disk while the static totalTime, bumped by SpeedTimer, feeds its speed figure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace XimalayaAudioDownloader
{
    class CommonMethds
    {
        /// <summary>
        /// Elapsed ticks of the current DownloadFile call, shared static state written by
        /// SpeedTimer on a timer thread and reset to 1 by DownloadFile.
        /// </summary>
        static int totalTime = 0;
        static int SPD_INTERVAL_SEC = 1;

        //初始化下载列表
        public static void InitialDownloadList(DataGridView DownloadList)
        {
            // Column order is a contract: SelectColumn 0, IDColumn 1, SirialColumn 2,
            // FileNameColumn 3, downLoadURLColumn 4, TimeLengthColumn 5, FileLengthColumn 6,
            // SpeedColumn 7, ProgressColumn 8, matching the cell indices used elsewhere.
            DataGridViewCheckBoxColumn SelectColumn = new DataGridViewCheckBoxColumn();
            SelectColumn.HeaderText = "选择";
            SelectColumn.Width = 40;
            DownloadList.Columns.Add(SelectColumn);

            DataGridViewTextBoxColumn IDColumn = new DataGridViewTextBoxColumn();
            IDColumn.HeaderText = "专辑编号";
            IDColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            IDColumn.Width = 80;
            DownloadList.Columns.Add(IDColumn);

            DataGridViewTextBoxColumn SirialColumn = new DataGridViewTextBoxColumn();
            SirialColumn.HeaderText = "专辑名称";
            SirialColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            SirialColumn.Width = 100;
            DownloadList.Columns.Add(SirialColumn);

            DataGridViewTextBoxColumn FileNameColumn = new DataGridViewTextBoxColumn();
            FileNameColumn.HeaderText = "文件名称";
            // 500 is the sum of the fixed widths written here (40+70+100+70+70+70+80). A 900-pixel
            // grid gives 400, a narrow grid falls back to MinimumWidth, and Fill mode then resizes
            // the column with the grid.
            FileNameColumn.Width = Math.Max(FileNameColumn.MinimumWidth, DownloadList.Width - 40 - 70 - 100 - 70 - 70 - 70 - 80);
            FileNameColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            DownloadList.Columns.Add(FileNameColumn);

            DataGridViewTextBoxColumn downLoadURLColumn = new DataGridViewTextBoxColumn();
            downLoadURLColumn.HeaderText = "下载地址";
            downLoadURLColumn.Width = Math.Max(downLoadURLColumn.MinimumWidth, 0);
            downLoadURLColumn.Visible = false;
            DownloadList.Columns.Add(downLoadURLColumn);

            DataGridViewTextBoxColumn TimeLengthColumn = new DataGridViewTextBoxColumn();
            TimeLengthColumn.HeaderText = "时长";
            TimeLengthColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            TimeLengthColumn.Width = 70;
            DownloadList.Columns.Add(TimeLengthColumn);

            DataGridViewTextBoxColumn FileLengthColumn = new DataGridViewTextBoxColumn();
            FileLengthColumn.HeaderText = "文件大小";
            FileLengthColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            FileLengthColumn.Width = 80;
            DownloadList.Columns.Add(FileLengthColumn);

            DataGridViewTextBoxColumn SpeedColumn = new DataGridViewTextBoxColumn();
            SpeedColumn.HeaderText = "平均速度";
            SpeedColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            SpeedColumn.Width = 90;
            DownloadList.Columns.Add(SpeedColumn);

            // Its cells paint an int from 0 to 100 as a bar, which is why DownloadFile and
            // Xml2DataGridView write ints into index 8.
            DataGridViewProgressBarColumn ProgressColumn = new DataGridViewProgressBarColumn();
            ProgressColumn.HeaderText = "下载进度";
            ProgressColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            ProgressColumn.Width = 80;
            DownloadList.Columns.Add(ProgressColumn);
        }

        //获取网页属性
        public static List<string> GetHtmlAttr(String html, String tag, String attr)
        {
            // First pass collects opening tags: "<" plus the tag text, at least one more
            // character, then the shortest run up to ">". The tag argument goes into the pattern
            // unescaped.
            Regex r = new Regex("(<" + tag + "[\\w\\W].+?>)");
            MatchCollection m = r.Matches(html);

            List<String> attrs = new List<String>();
            // Second pass splits a tag into name=value pairs whose value sits in single or double
            // quotes. Group 1 is the name and group 3 the value.
            Regex r2 = new Regex(@"([a-zA-Z1-9_-]+)\s*=\s*(\x27|\x22)([^\x27\x22]*)(\x27|\x22)", RegexOptions.IgnoreCase);
            for (int i = 0; i < m.Count; i++)
            {
                MatchCollection m2 = r2.Matches(m[i].ToString());
                for (int j = 0; j < m2.Count; j++)
                {
                    GroupCollection g = m2[j].Groups;
                    // Names compare case-insensitively, and only the first match in each tag is
                    // kept. A tag without the attribute adds nothing, so a result index is not a
                    // tag index.
                    if (attr.ToUpper() == g[1].Value.ToUpper())
                    {
                        attrs.Add(g[3].Value);

                        break;
                    }
                }
            }
            return attrs;
        }

        //获取WebClient方法返回的网页源代码
        private static string GetWebClient(string url)
        {
            // Any failure returns the fixed message text instead of throwing, so callers receive
            // it as if it were page content. GetSoundIDs simply finds no sound_ids in it.
            try
            {
                string strResult = "";
                WebClient myWebClient = new WebClient();
                using Stream myStream = myWebClient.OpenRead(url);
                StreamReader sr = new StreamReader(myStream, Encoding.GetEncoding("utf-8"));
                strResult = sr.ReadToEnd();
                myStream.Close();
                return strResult;
            }
            catch
            {
                return "网络状况不佳！";
            }
        }

        //获取HttpWebRequest方法返回的网页源代码
        public static string GetHttpWebRequest(string url)
        {
            try
            {
                Uri httpURL = new Uri(url);
                HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(httpURL);
                // Headers present the request as a desktop browser. The body is always decoded as
                // UTF-8, whatever charset the server declares.
                httpReq.UserAgent = "User-Agent:Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705";
                httpReq.Accept = "*/*";
                httpReq.KeepAlive = true;
                httpReq.Headers.Add("Accept-Language", "zh-cn,en-us;q=0.5");
                using HttpWebResponse httpResp = (HttpWebResponse)httpReq.GetResponse();
                using Stream respStream = httpResp.GetResponseStream();
                StreamReader myReader = new StreamReader(respStream, System.Text.Encoding.UTF8);
                string strResult = myReader.ReadToEnd();
                myReader.Close();
                respStream.Close();
                httpResp.Close();
                return strResult;
            }
            catch
            {
                return "网络状况不佳！";
            }
        }

        //获取sound_ids
        public static string GetSoundIDs(string url)
        {
            // Takes the sound_ids attribute of the first div that has one. That raw list is what
            // SoundsCount and getSoundIDByIndex work on; when none is found, the fixed message is
            // returned instead.
            List<string> ids=GetHtmlAttr(GetWebClient(url), "div", "sound_ids");
    
            if (ids.Count > 0) return ids[0];
            else return "当前网址不正确";
        }

        //获取荔枝FM的音频
        public static CommonAudioInfo[] GetLizhiSounds(string tempUrl)
        {
            try
            {
                string html = CommonMethds.GetHttpWebRequest(tempUrl);
                // Drops everything before the inner content of the first box-title div. If that
                // div is missing, the group index is 0 and nothing is removed.
                Regex r = new Regex(@"(?m)<div class=""box-title box-title-with-radio-controller""[^>]*>(?<div>(?:\w|\W)*?)</div[^>]*>",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline);
                Match m = r.Match(html);
                html = html.Remove(0, m.Groups["div"].Index);

                r = new Regex(@"(?m)<div class=""recommendTitle clearfix fontYaHei""[^>]*>(?<div>(?:\w|\W)*?)</div[^>]*>",
                   RegexOptions.IgnoreCase | RegexOptions.Multiline);
                m = r.Match(html);
                // Drops everything from the recommendTitle div's inner content onward. If that div
                // is missing, Remove(0) empties the html and an empty array results.
                html = html.Remove(m.Groups["div"].Index);


                List<String> durations;
                List<String> titles;
                List<String> urls;
                List<String> ids;
                List<String> srialNames;
                durations = CommonMethds.GetHtmlAttr(html, "a", "data-duration");
                titles = CommonMethds.GetHtmlAttr(html, "a", "data-title");
                urls = CommonMethds.GetHtmlAttr(html, "a", "data-url");
                ids = CommonMethds.GetHtmlAttr(html, "a", "data-id");
                srialNames = CommonMethds.GetHtmlAttr(html, "a", "data-radio-name");
                // The five lists are paired by position over urls.Count. A shorter list or a
                // non-integer data-duration throws, and the catch then returns null.
                CommonAudioInfo[] sounds = new CommonAudioInfo[urls.Count];
                for (int i = 0; i < urls.Count; i++)
                {
                    sounds[i] = new CommonAudioInfo();
                    sounds[i].Duration = int.Parse(durations[i]);
                    sounds[i].Title = titles[i];
                    sounds[i].FilePath = urls[i];
                    sounds[i].ID = ids[i];
                    sounds[i].SirialName = srialNames[i];

                }
                return sounds;
            }
            catch
            {
                return null;
            }
        }

        //获取SoundIDs里面包含的编号的数目
        public static int SoundsCount(string sound_ids)
        {
            // Counts commas only, so "11,22,33" gives 2.
            Regex r = new Regex(",");
            MatchCollection m = r.Matches(sound_ids);

            return m.Count;
        }

        //获取特定编号的soundID
        public static string getSoundIDByIndex(string sound_ids, int index)
        {
            // index is 1-based: characters are kept while the commas seen equal index-1, and the
            // walk stops at the first non-comma after the index-th comma. With "11,22,33", index 2
            // gives "22", while index 0 or 4 gives an empty string.
            string result = string.Empty;
            int countOfComma = 0;

            int i = 0;
            while (i < sound_ids.Length)
            {
                if (sound_ids[i] == ',')
                {
                    countOfComma++;
                }
                else
                {
                    if (countOfComma == index - 1) result += sound_ids[i].ToString();
                    if (countOfComma == index) break;
                }
                i++;
            }

            return result;
        }

        //获取蜻蜓FM特定编号soundID
        public static string getQingtingSoundByIndex(string sound_ids, int index)
        {
            // Same 1-based walk as getSoundIDByIndex, but it splits on '}' and keeps every other
            // character. For "{a},{b}", index 2 gives ",{b".
            string result = string.Empty;
            int countOfComma = 0;

            int i = 0;
            while (i < sound_ids.Length)
            {
                if (sound_ids[i] == '}')
                {
                    countOfComma++;
                }
                else
                {
                    if (countOfComma == index - 1) result += sound_ids[i].ToString();
                    if (countOfComma == index) break;
                }
                i++;
            }

            return result;
        }

        //获取某个音频信息
        public static AudioInfo GetAudioInfo(string sound_id)
        {
            AudioInfo ai = new AudioInfo();
            try
            {
                string getMetaDataURL = "http://www.ximalaya.com/tracks/" + sound_id + ".json";

                string strResult = "";
                WebClient myWebClient = new WebClient();
                using Stream myStream = myWebClient.OpenRead(getMetaDataURL);
                StreamReader sr = new StreamReader(myStream, Encoding.GetEncoding("utf-8"));
                strResult = sr.ReadToEnd();
                myStream.Close();

                // Re-encodes the text as UTF-16 bytes, an encoding DataContractJsonSerializer
                // detects by itself. The parsed object replaces the placeholder.
                MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(strResult));
                DataContractJsonSerializer deseralizer = new DataContractJsonSerializer(typeof(AudioInfo));
                ai = (AudioInfo)deseralizer.ReadObject(stream);

                return ai;
            }
            catch
            {
                // On any network or parse error the placeholder is returned, with every property
                // reading "null", so failure yields an object rather than an exception.
                return ai;
            }
        }

        //文件下载方法
        public static void DownloadFile(string URL, string filename, DataGridViewRow row, Label state)
        {

            System.Threading.Timer timer=new System.Threading.Timer(new System.Threading.TimerCallback(SpeedTimer), null, 0, SPD_INTERVAL_SEC * 1000);//计时器用来计算下载速度

            try
            {
                // The old file is deleted before the request is made, so a failed download still
                // leaves it gone.
                if (File.Exists(filename)) File.Delete(filename);

                HttpWebRequest Myrq = (HttpWebRequest)HttpWebRequest.Create(URL);//创建网络请求
                Myrq.Timeout = 10000;
                using HttpWebResponse myrp = (HttpWebResponse)Myrq.GetResponse();//请求响应，出错时也会关闭
                long totalBytes = myrp.ContentLength;//获取答应消息正文的长度
                // Divides by 1048576 bytes per MB, so 5242880 shows as "5.00MB" in cell 6.
                row.Cells[6].Value = (totalBytes / 1048576.0f).ToString("f2") + "MB";//更新文件大小
                using Stream st = myrp.GetResponseStream();//创建流对象进行读取
                using Stream so = new FileStream(filename, FileMode.Create);//创建本次下载产生文件的对象
                long totalDownloadedByte = 0;//已经下载的字节数
                byte[] by = new byte[1024];
                int osize = st.Read(by, 0, by.Length);//读取第一块数据
                // Restarts the shared counter after the first chunk arrives. Starting at 1 keeps
                // the speed division off zero before the next tick.
                totalTime = 1;
                while (osize > 0)
                {
                    totalDownloadedByte = osize + totalDownloadedByte;
                    so.Write(by, 0, osize);
                    osize = st.Read(by, 0, by.Length);
                    // The loop runs on the calling thread, so DoEvents lets the form process
                    // pending messages and repaint the row between 1024-byte chunks.
                    Application.DoEvents();
                    //****以下做进度显示
                    if (totalBytes >= 100) row.Cells[8].Value = (int)(totalDownloadedByte / (totalBytes / 100));
                    // The progress line above treats totalBytes/100 as bytes per percent: 5000000
                    // gives 50000, so 1250000 downloaded shows 25. Its guard skips lengths under
                    // 100, including an unknown length. Speed is KB per tick, so 512000 bytes at
                    // totalTime 5 gives "100.00KB/S".
                    row.Cells[7].Value = (totalDownloadedByte / 1024.0 / totalTime).ToString("f2") + "KB/S";

                    Application.DoEvents();
                }
                // On completion the selection box is cleared and progress is set to 100, covering
                // any rounding short of it.
                row.Cells[0].Value = false;
                row.Cells[8].Value = 100;
                so.Close();
                st.Close();
                timer.Dispose();

            }
            catch(TimeoutException)
            {
                // Both catches only dispose the timer and report on the state label. The row keeps
                // the progress it last showed.
                timer.Dispose();
                state.Text="网络连接超时，请检查网络连接后重试！(Error3)";
            }
            catch (Exception)
            {
                timer.Dispose();
                state.Text="网络连接超时，请检查网络连接后重试！(Error3)";
            }

        }

        //计时器，每秒触发加1
        private static void SpeedTimer(object state)
        {
            // Runs on a thread-pool thread once per period; DownloadFile reads the value as
            // elapsed seconds.
            totalTime++;
        }

        //保存下载列表
        public static void DataGridView2Xml(DataGridView dgv, string xmlPath)
        {
            // Writes a DownloadList root with one UNIT per row, holding nine elements in column
            // order 0 to 8. Xml2DataGridView reads back these same element names.
            XmlDocument doc = new XmlDocument();
            XmlElement node = doc.CreateElement("DownloadList");
            doc.AppendChild(node);
            XmlNode downloadList = doc.SelectSingleNode("DownloadList");
            XmlElement node1;

            foreach (DataGridViewRow dgvr in dgv.Rows)
            {
                node = doc.CreateElement("UNIT");

                node1 = doc.CreateElement("CHECKED");
                // Cells are stored with ToString, so the checkbox becomes "True" or "False";
                // string2bool and int.Parse undo this on load.
                node1.InnerText = dgvr.Cells[0].Value.ToString();
                node.AppendChild(node1);

                node1 = doc.CreateElement("SIRIALID");
                node1.InnerText = dgvr.Cells[1].Value.ToString();
                node.AppendChild(node1);

                node1 = doc.CreateElement("SIRIALNAME");
                node1.InnerText = dgvr.Cells[2].Value.ToString();
                node.AppendChild(node1);

                node1 = doc.CreateElement("FILENAME");
                node1.InnerText = dgvr.Cells[3].Value.ToString();
                node.AppendChild(node1);

                node1 = doc.CreateElement("URL");
                node1.InnerText = dgvr.Cells[4].Value.ToString();
                node.AppendChild(node1);

                node1 = doc.CreateElement("TIMELENGTH");
                node1.InnerText = dgvr.Cells[5].Value.ToString();
                node.AppendChild(node1);

                node1 = doc.CreateElement("FILELENGTH");
                node1.InnerText = dgvr.Cells[6].Value.ToString();
                node.AppendChild(node1);

                node1 = doc.CreateElement("SPEED");
                node1.InnerText = dgvr.Cells[7].Value.ToString();
                node.AppendChild(node1);

                node1 = doc.CreateElement("PROGRESS");
                node1.InnerText = dgvr.Cells[8].Value.ToString();
                node.AppendChild(node1);

                downloadList.AppendChild(node);
            }

            doc.Save(xmlPath);
            MessageBox.Show("保存下载列表成功！");
        }

        //导入下载列表
        public static void Xml2DataGridView(DataGridView dgv, TreeView SirialTree, string xmlPath)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(xmlPath);
                XmlElement root = doc.DocumentElement;

                // Existing rows are cleared first. If a UNIT lacks an element, its indexer returns
                // null and the exception lands in the catch, while rows added before it stay in
                // the grid.
                dgv.Rows.Clear();
                foreach (XmlNode UNIT in root.ChildNodes)
                {

                    int rowts = dgv.Rows.Add();
                    dgv.Rows[rowts].Cells[0].Value = string2bool(UNIT["CHECKED"].InnerText);
                    dgv.Rows[rowts].Cells[1].Value = (UNIT["SIRIALID"].InnerText);
                    dgv.Rows[rowts].Cells[2].Value = UNIT["SIRIALNAME"].InnerText;
                    dgv.Rows[rowts].Cells[3].Value = UNIT["FILENAME"].InnerText;
                    dgv.Rows[rowts].Cells[4].Value = UNIT["URL"].InnerText;
                    dgv.Rows[rowts].Cells[5].Value = UNIT["TIMELENGTH"].InnerText;
                    dgv.Rows[rowts].Cells[6].Value = UNIT["FILELENGTH"].InnerText;
                    dgv.Rows[rowts].Cells[7].Value = UNIT["SPEED"].InnerText;
                    // Progress is parsed to int because the progress cell's Paint unboxes its
                    // value as int.
                    dgv.Rows[rowts].Cells[8].Value = int.Parse(UNIT["PROGRESS"].InnerText);

                    // Adds each series name to the tree once, checked, under the node keyed
                    // RootNode. The lookup scans Nodes[0], so the two agree when RootNode is the
                    // first top-level node.
                    if (!haveNodeInTreeView(SirialTree, UNIT["SIRIALNAME"].InnerText))
                    {
                        TreeNode parentNode = SirialTree.Nodes["RootNode"];
                        TreeNode node = new TreeNode(UNIT["SIRIALNAME"].InnerText);
                        node.Checked = true;
                        parentNode.Nodes.Add(node);
                    }
                }

            }
            catch
            {
                MessageBox.Show("错误的列表文件，请重新选择！");
            }
        }

        //导入下载列表时将字符串转换为bool
        public static bool string2bool(string boolString)
        {
            // Only "false", in any case, maps to false; "true" and any other text, such as "yes",
            // map to true.
            if (boolString.ToLower() == "false") return false;
            else if (boolString.ToLower() == "true") return true;
            else return true;
        }

        //判断下载列表里是否已经存在现有系列
        public static bool haveNodeInTreeView(TreeView tv, string nodeName)
        {

            // Compares exact text against the direct children of the first top-level node only. A
            // tree with no top-level node throws.
            for (int i = 0; i < tv.Nodes[0].Nodes.Count; i++)
            {
                if (tv.Nodes[0].Nodes[i].Text == nodeName) return true;
            }
            return false;
        }
    }
}
