/*
 * Holds one file address from a video page together with its itag, and derives the file's format
 * from that itag on every read of VideoFormat. Instances never change after construction.
 */
namespace LanmeVel.YouTube
{
    /// <summary>
    /// YouTube视频页面提供的一个视频文件。
    /// </summary>
    public class YouTubeVideoFile
    {
        string m_url;

        /// <summary>
        /// A byte holds itags 0 to 255 only.
        /// </summary>
        byte m_itag;

        /// <summary>
        /// 由视频流地址和itag创建。
        /// </summary>
        /// <param name="url">视频文件地址。</param>
        /// <param name="itag">YouTube的格式编号。</param>
        public YouTubeVideoFile(string url, byte itag)
        {
            m_url = url;
            m_itag = itag;
        }

        /// <summary>
        /// 视频文件地址。
        /// </summary>
        public string Url
        {
            get { return m_url; }
        }

        /// <summary>
        /// YouTube的格式编号。
        /// </summary>
        public byte Itag
        {
            get { return m_itag; }
        }

        /// <summary>
        /// 由itag得出的文件格式。
        /// </summary>
        public YouTubeVideoType VideoFormat
        {
            get { return GetVideoFormat(m_itag); }
        }

        /// <summary>
        /// YouTube's classic format numbers; any number not among them is Unknown.
        /// </summary>
        static YouTubeVideoType GetVideoFormat(byte itag)
        {
            // A fixed table: 22 gives MP4, 43 gives WebM, 17 gives Mobile. Any other value, such
            // as 140, gives Unknown.
            switch (itag)
            {
                case 13:
                case 17:
                case 36:
                    return YouTubeVideoType.Mobile;
                case 5:
                case 6:
                case 34:
                case 35:
                    return YouTubeVideoType.Flash;
                case 18:
                case 22:
                case 37:
                case 38:
                case 82:
                case 83:
                case 84:
                case 85:
                    return YouTubeVideoType.MP4;
                case 43:
                case 44:
                case 45:
                case 46:
                case 100:
                case 101:
                case 102:
                    return YouTubeVideoType.WebM;
                default:
                    return YouTubeVideoType.Unknown;
            }
        }
    }
}
