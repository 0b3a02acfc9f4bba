// 替身（stand-in）：喜马拉雅、荔枝FM的网页和它们的音频服务器在这里无法访问。
// 这个小 HTTP 服务只在 127.0.0.1 上监听，作为代理（请求行里是完整网址）按主机和路径
// 从下面的小目录应答：专辑页、/tracks/{id}.json、电台页和音频文件，其余一律 404。
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace FakeSites
{
    public static class SiteServer
    {
        class Track
        {
            public string Id, Title, Url;
            public int Duration;
            public Track(string id, string title, int duration, string url)
            {
                Id = id; Title = title; Duration = duration; Url = url;
            }
        }

        //目录：一个三集的喜马拉雅专辑，一个两期的荔枝FM电台
        public const string AlbumUrl = "http://www.ximalaya.com/1000/album/2000";
        public const string RadioUrl = "http://www.lizhi.fm/500/";
        const string AlbumId = "2000", AlbumTitle = "测试专辑", RadioId = "500", RadioName = "测试电台";
        static readonly Track[] AlbumTracks =
        {
            new Track("30001", "第一集 开篇", 125, "http://fdfs.xmcdn.com/group1/M00/30001.m4a"),
            new Track("30002", "第二集", 310, "http://fdfs.xmcdn.com/group1/M00/30002.m4a"),
            new Track("30003", "第三集", 95, "http://fdfs.xmcdn.com/group1/M00/30003.m4a"),
        };
        static readonly Track[] RadioTracks =
        {
            new Track("40001", "电台第一期", 600, "http://cdn5.lizhi.fm/audio/2016/05/20/40001_hd.mp3"),
            new Track("40002", "电台第二期", 420, "http://cdn5.lizhi.fm/audio/2016/05/20/40002_hd.mp3"),
        };

        static void Main(string[] args)
        {
            int port = Start(args.Length > 0 ? int.Parse(args[0]) : 8642);
            Console.WriteLine("FakeSites: proxy on http://127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        //在 127.0.0.1 上启动（端口为 0 时取空闲端口），返回端口
        public static int Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread accept = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
            });
            accept.IsBackground = true;
            accept.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        //读请求行和请求头，写应答，然后关闭连接
        static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    string[] request = reader.ReadLine().Split(' ');
                    // Only the request target is used: the method and every header are read and
                    // dropped. So this stub answers a HEAD request with the full body, unlike an
                    // HTTP server, which sends none.
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    Uri uri;
                    string type = "text/html; charset=utf-8";
                    // A target that is not an absolute URL, such as the bare path a client sends
                    // straight to a site, gets 404 here, unlike a real site. This stub answers
                    // only requests sent to it as a proxy.
                    byte[] body = Uri.TryCreate(request[1], UriKind.Absolute, out uri) ? Answer(uri, ref type) : null;
                    string head = body == null ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n"
                        : "HTTP/1.1 200 OK\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\n";
                    byte[] headBytes = Encoding.ASCII.GetBytes(head + "Connection: close\r\n\r\n");
                    stream.Write(headBytes, 0, headBytes.Length);
                    if (body != null) stream.Write(body, 0, body.Length);
                }
            }
            catch (Exception)
            {
                //客户端断开时放弃这个连接
            }
        }

        //按主机和路径应答，不在目录里的返回 null（404）
        static byte[] Answer(Uri uri, ref string type)
        {
            string path = uri.AbsolutePath;
            if (uri.Host == "www.ximalaya.com")
            {
                Match track = Regex.Match(path, @"^/tracks/(\d+)\.json$");
                if (track.Success)
                {
                    Track t = AlbumTracks.FirstOrDefault(a => a.Id == track.Groups[1].Value);
                    if (t == null) return null;
                    type = "application/json; charset=utf-8";
                    return Encoding.UTF8.GetBytes(string.Format(
                        "{{\"id\":{0},\"title\":\"{1}\",\"duration\":{2},\"album_id\":{3},\"album_title\":\"{4}\",\"play_path\":\"{5}\",\"play_path_32\":\"{5}\",\"play_path_64\":\"{5}\"}}",
                        t.Id, t.Title, t.Duration, AlbumId, AlbumTitle, t.Url));
                }
                Match album = Regex.Match(path, @"^/\d+/album/(\d+)/?$");
                if (!album.Success) return null;
                string ids = album.Groups[1].Value == AlbumId ? " sound_ids=\"" + string.Join(",", AlbumTracks.Select(a => a.Id)) + "\"" : "";
                return Page("<div class=\"personal_body\"" + ids + "><h1>" + AlbumTitle + "</h1></div>");
            }
            if (uri.Host == "www.lizhi.fm")
            {
                if (path.Trim('/') != RadioId) return null;
                StringBuilder list = new StringBuilder();
                foreach (Track t in RadioTracks)
                    list.AppendFormat("<li><a href=\"javascript:;\" data-duration=\"{0}\" data-title=\"{1}\" data-url=\"{2}\" data-id=\"{3}\" data-radio-name=\"{4}\"></a></li>\n",
                        t.Duration, t.Title, t.Url, t.Id, RadioName);
                return Page("<div class=\"box-title box-title-with-radio-controller\"><h1>" + RadioName + "</h1></div>\n<ul>\n" + list
                    + "</ul>\n<div class=\"recommendTitle clearfix fontYaHei\">推荐</div>");
            }
            Track audio = AlbumTracks.Concat(RadioTracks).FirstOrDefault(a => a.Url == uri.AbsoluteUri);
            if (audio == null) return null;
            type = "audio/mpeg";
            return Audio(audio.Id);
        }

        static byte[] Page(string body)
        {
            return Encoding.UTF8.GetBytes("<html><head><meta charset=\"utf-8\"></head><body>\n" + body + "\n</body></html>");
        }

        //音频内容：由编号算出几百 KB 的字节
        static byte[] Audio(string id)
        {
            int n = int.Parse(id);
            byte[] data = new byte[200000 + n % 7 * 40000];
            for (int i = 0; i < data.Length; i++) data[i] = (byte)(i * 7 + n);
            return data;
        }
    }
}
