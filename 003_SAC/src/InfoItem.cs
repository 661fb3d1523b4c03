using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Collections.Concurrent;
using LibAfx;
using System.Security.Cryptography;
using LibJson;

namespace SAC
{
    /// <summary>
    /// 信息类
    /// </summary>
    public class InfoItem
    {
        #region 成员

        /// <summary>
        /// 标签
        /// </summary>
        public uint Tag;

        /// <summary>
        /// 客户端ID
        /// </summary>
        public int ID;

        /// <summary>
        /// 文件类型
        /// </summary>
        public string Type;

        /// <summary>
        /// 产品型号
        /// </summary>
        public string Model;

        /// <summary>
        /// 文件版本
        /// </summary>
        public string Version;

        /// <summary>
        /// SN
        /// </summary>
        public string SN;

        /// <summary>
        /// 厂商ID
        /// </summary>
        public string VID;

        /// <summary>
        /// 产品ID
        /// </summary>
        public string PID;

        /// <summary>
        /// 关联型号
        /// </summary>
        public string LinkName;

        /// <summary>
        /// 注册表路径
        /// </summary>
        public string RegPath;

        /// <summary>
        /// 文件保存路径
        /// </summary>
        public string FileSavePath;

        /// <summary>
        /// 下载文件项
        /// </summary>
        public MyDownloadItem ServerMyDownloadItem;

        /// <summary>
        /// 比较对象
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // Any object that is not an InfoItem is never equal.
            InfoItem objAsInfoItem = obj as InfoItem;

            if (objAsInfoItem == null)
            {
                return false;
            }

            // Only Tag, Type and Model decide equality. Items that differ only in Version, SN,
            // paths or download item count as the same entry.
            return this.Tag == objAsInfoItem.Tag &&
                    this.Type == objAsInfoItem.Type &&
                    this.Model == objAsInfoItem.Model;
        }

        /// <summary>
        /// 获取HASH
        /// </summary>
        public override int GetHashCode()
        {
            // Uses the same three fields as Equals, so equal items always hash alike. A null
            // string adds 0, and overflow wraps in the default unchecked context.
            int hash = this.Tag.GetHashCode();
            hash = hash * 31 + (this.Type == null ? 0 : this.Type.GetHashCode());
            hash = hash * 31 + (this.Model == null ? 0 : this.Model.GetHashCode());
            return hash;
        }
        #endregion

    }
}
