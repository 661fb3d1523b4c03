using System.Data.SqlClient;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Concurrent;
using LibAfx;
using System.Security.Cryptography;
using LibScanner;

namespace SAC
{
    /// <summary>
    /// 事件项类
    /// </summary>
    public class EventPack
    {
        /// <summary>
        /// 背景颜色
        /// </summary>
        public Color m_BackgroundColor;

        /// <summary>
        /// 文本颜色
        /// </summary>
        public Color m_TextColor;

        /// <summary>
        /// 分组
        /// </summary>
        public string m_Group;

        /// <summary>
        /// 时间
        /// </summary>
        public string m_Time;

        /// <summary>
        /// 事件
        /// </summary>
        public string m_Event;
    }
}
