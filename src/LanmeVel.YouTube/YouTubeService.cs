/*
 * Downloads a YouTube watch page and extracts the video title and the list of available streams,
 * exposing them as read-only results. Create is the only way to get an instance: it stores the
 * URL, downloads the HTML, parses the title, then parses the stream map, in that order, because
 * both parsers read the page text that the download step keeps in a shared field. Each stream
 * entry becomes a YouTubeVideoFile built from its URL and itag number. Errors from the download or
 * the stream parsing reach the caller of Create; only title parsing catches its own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json.Linq;

namespace LanmeVel.YouTube
{
    /// <summary>
    /// 当前的视频文件格式类型。
    /// </summary>
    public enum YouTubeVideoType
    {
        /// <summary>
        /// 手机格式。
        /// </summary>
        /// <remarks>原：3gp格式, YouTube已经不再提供这种格式文件。</remarks>
        Mobile,

        /// <summary>
        /// Flash格式。
        /// </summary>
        /// <remarks>原：flv格式, 旧的YouTube格格式。</remarks>
        Flash,

        /// <summary>
        /// MP4格式。
        /// </summary>
        MP4,

        /// <summary>
        /// WebM格式。
        /// </summary>
        WebM,

        /// <summary>
        /// 未知类型格式。
        /// </summary>
        Unknown
    }

    /// <summary>
    /// 为LanmeVel提供的YouTube视频流分析服务。
    /// </summary>
    public class YouTubeService
    {
        /// <summary>
        /// Raw page HTML. GetVideoPageHtmlSource fills it and both parsers read it, so it is null
        /// until the download has run.
        /// </summary>
        string videoPageHtmlSource;

        string m_videoUrl;

        string m_videoTitle;

        /// <summary>
        /// Streams in the order they appear in the page's stream map; only GetDownloadUrl adds to
        /// it.
        /// </summary>
        List<YouTubeVideoFile> m_availableVideoFormat;

        private YouTubeService()
        {
            m_availableVideoFormat = new List<YouTubeVideoFile>();
        }

        /// <summary>
        /// 源：YouTube视频地址。
        /// </summary>
        public string VideoUrl
        {
            get { return m_videoUrl; }
            set { m_videoUrl = value; }
        }

        /// <summary>
        /// 已解析：YouTube视频标题。
        /// </summary>
        public string VideoTitle
        {
            get { return m_videoTitle; }
        }

        /// <summary>
        /// 已解析：当前YouTube视频支持的各种文件格式(FLV/MP4/WebM/3GP)。
        /// </summary>
        public YouTubeVideoFile[] AvailableVideoFormat
        {
            get
            {
                // Returns a new array each time, so callers cannot change the internal list
                // through it.
                return m_availableVideoFormat.ToArray();
            }
        }

        /// <summary>
        /// 已解析：当前YouTube视频支持的各种音频文件格式。
        /// </summary>
        /// <remarks>这个属性会从AvailableVideoFormat中自动查找并返回。如果AvailableVideoFormat没有满足的项目，会返回空的数组。</remarks>
        public YouTubeVideoFile[] AvailableAudioFormat
        {
            get
            {
                return m_availableVideoFormat.FindAll(a => a.VideoFormat == YouTubeVideoType.Flash).ToArray();
            }
        }

        /// <summary>
        /// 解析当前视频地址。
        /// </summary>
        /// <param name="youTubeVideoUrl">要解析的YouTube视频地址。</param>
        /// <remarks>
        /// 通过该属性将获得：<see cref="AvailableVideoFormat"/>, <see cref="VideoTitle"/>
        /// </remarks>
        public static YouTubeService Create(string youTubeVideoUrl)
        {
            YouTubeService yts = new YouTubeService();
            yts.VideoUrl = youTubeVideoUrl;
            // Must run before the two parsers, which otherwise read a null page.
            yts.GetVideoPageHtmlSource();
            yts.GetVideoTitle();
            yts.GetDownloadUrl();

            return yts;
        }

        void GetVideoPageHtmlSource()
        {
            HttpWebRequest request = WebRequest.Create(m_videoUrl) as HttpWebRequest;
            // The response is obtained outside the try, so a failed request throws before there is
            // anything to close.
            HttpWebResponse response = request.GetResponse() as HttpWebResponse;
            try
            {
                // The page text is decoded as UTF-8 regardless of the charset the response
                // declares.
                using (var reader = new System.IO.StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    videoPageHtmlSource = reader.ReadToEnd();
                }
            }
            finally
            {
                response.Close();
            }
        }

        void GetVideoTitle()
        {
            try
            {
                // The greedy group captures up to the last quote followed by a closing bracket on
                // the same line, since the dot does not match newlines.
                const string regVideoTagStr = "\\<meta name=\"title\" content=\"(?<title>.*)\"\\>";
                Regex regVideoTag = new Regex(regVideoTagStr, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                Match regVideoTagMatcher = regVideoTag.Match(videoPageHtmlSource);
                if (regVideoTagMatcher.Success)
                {
                    m_videoTitle = regVideoTagMatcher.Groups["title"].Value;
                    // Entities are decoded before stripping, so encoded characters such as a quote
                    // are removed too.
                    m_videoTitle = HttpUtility.HtmlDecode(m_videoTitle);
                    m_videoTitle = Regex.Replace(m_videoTitle, "[:\\*\\?\"\\<\\>\\|]", string.Empty);
                    // For example, "A: B/C?" loses its colon and question mark and becomes "A
                    // B-C", which is usable as a file name.
                    m_videoTitle = m_videoTitle.Replace("\\", "-").Replace("/", "-").Trim();
                }
            }
            catch (Exception)
            {
                // Any exception leaves an empty title; if the tag is simply absent, the title
                // stays null.
                m_videoTitle = "";
            }
        }

        void GetDownloadUrl()
        {
            string playerArgsStr = "";
            string playerCfgStr = "";
            string playInfoHeadStr = "yt.playerConfig = ";
            int curPlayerInfoStrIndex = videoPageHtmlSource.IndexOf(playInfoHeadStr);
            if (curPlayerInfoStrIndex > -1)
            {
                playerCfgStr = videoPageHtmlSource.Substring(curPlayerInfoStrIndex);
                int endPos = playerCfgStr.IndexOf(");");
                // The config starts at the header and ends at the first ");" after it; skipping
                // the header length leaves only the JSON text between them.
                playerCfgStr = playerCfgStr.Substring(playInfoHeadStr.Length, endPos - playInfoHeadStr.Length).Trim();
                JObject playerCfg = JObject.Parse(playerCfgStr);
                JObject playerArgs = JObject.Parse(playerCfg["args"].ToString());
                playerArgsStr = playerArgs["url_encoded_fmt_stream_map"].ToString();

                string startStr = "url=";
                string endStr = "&quality";
                if (playerArgsStr != "")
                {
                    foreach (var vs in Regex.Split(playerArgsStr, startStr))
                    {
                        if (!string.IsNullOrEmpty(vs.Trim()))
                        {
                            int endStrIndex = vs.IndexOf(endStr);
                            Uri url = new Uri(Uri.UnescapeDataString(vs.Substring(0, endStrIndex)));
                            NameValueCollection query = HttpUtility.ParseQueryString(url.Query);

                            // The itag from the query string is parsed into a byte, so the value
                            // must be present and between 0 and 255.
                            byte itag = byte.Parse(query["itag"]);
                            m_availableVideoFormat.Add(new YouTubeVideoFile(url.ToString(), itag));
                        }
                    }

                }
            }
        }
    }
}
