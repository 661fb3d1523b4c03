/*
 * Reads and writes the proxy settings as a small XML file whose root Proxy element holds one text
 * child per setting. Read and Save both pass the settings through FormatProxyInfo, so the values a
 * caller gets back and the values written are trimmed, never null, and have a port in range. Save
 * encrypts the password with MyDES.EncryptDES and Read decrypts it with MyDES.DecryptDES, so the
 * two must stay paired. Both report failure as false with a message instead of throwing.
 */
using System;
using System.Xml;
using MySecurity;
using MyXml;

namespace LibServer
{
    /// <summary>
    /// The proxy settings file: one Proxy element with a child a setting, the password kept
    /// encrypted.
    /// </summary>
    class MyProxyXml
    {
        /// <summary>
        /// Always gives a ProxyInfo: the default, direct one when the file cannot be read, with the
        /// reason in message.
        /// </summary>
        public static bool Read(string file, out ProxyInfo proxyInfo, out string message)
        {
            // This is created first so that the out value is a usable default on the failure path
            // too.
            proxyInfo = new ProxyInfo();
            message = "";

            XmlDocument xmlDoc;
            if (String.IsNullOrEmpty(file) || !MyXmlHelper.GetXmlContent(file, out xmlDoc))
            {
                message = "Unable to read the proxy setting file.";
                return false;
            }

            // A missing node reads as false. Save writes bools with bool.ToString, which gives
            // True or False, and ReadBool accepts these in any case.
            proxyInfo.useProxy = ReadBool(ref xmlDoc, "/Proxy/UseProxy");
            proxyInfo.autoDetectProxy = ReadBool(ref xmlDoc, "/Proxy/AutoDetect");
            proxyInfo.proxyHost = MyXmlHelper.ReadNodeText(ref xmlDoc, "/Proxy/Host");
            proxyInfo.proxyPort = MyXmlHelper.ReadNodeTextToInt(ref xmlDoc, "/Proxy/Port");
            proxyInfo.useDefaultUser = ReadBool(ref xmlDoc, "/Proxy/UseDefaultUser");
            proxyInfo.proxyUser = MyXmlHelper.ReadNodeText(ref xmlDoc, "/Proxy/User");
            proxyInfo.proxyPassword = MyDES.DecryptDES(MyXmlHelper.ReadNodeText(ref xmlDoc, "/Proxy/Password"));
            FormatProxyInfo(ref proxyInfo);
            return true;
        }

        public static bool Save(string file, ProxyInfo proxyInfo, out string message)
        {
            message = "";
            // The values are normalized before writing, so a port of 70000 is saved as 0 and a
            // host of " proxy " is saved as "proxy".
            FormatProxyInfo(ref proxyInfo);
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlElement root = xmlDoc.CreateElement("Proxy");
                xmlDoc.AppendChild(root);
                MyXmlHelper.AppendTextChild(ref xmlDoc, ref root, "UseProxy", proxyInfo.useProxy.ToString());
                MyXmlHelper.AppendTextChild(ref xmlDoc, ref root, "AutoDetect", proxyInfo.autoDetectProxy.ToString());
                MyXmlHelper.AppendTextChild(ref xmlDoc, ref root, "Host", proxyInfo.proxyHost);
                MyXmlHelper.AppendTextChild(ref xmlDoc, ref root, "Port", proxyInfo.proxyPort.ToString());
                MyXmlHelper.AppendTextChild(ref xmlDoc, ref root, "UseDefaultUser", proxyInfo.useDefaultUser.ToString());
                MyXmlHelper.AppendTextChild(ref xmlDoc, ref root, "User", proxyInfo.proxyUser);
                MyXmlHelper.AppendTextChild(ref xmlDoc, ref root, "Password", MyDES.EncryptDES(proxyInfo.proxyPassword));
                // This overwrites the file. Any exception from building or writing the document
                // becomes a false result, with its text in message.
                xmlDoc.Save(file);
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Trims the texts, turns null texts into "", and a port outside 0 to 65535 into 0.
        /// </summary>
        public static void FormatProxyInfo(ref ProxyInfo proxyInfo)
        {
            proxyInfo.proxyHost = (proxyInfo.proxyHost ?? "").Trim();
            proxyInfo.proxyUser = (proxyInfo.proxyUser ?? "").Trim();
            proxyInfo.proxyPassword = proxyInfo.proxyPassword ?? "";
            // For example, -1 or 65536 becomes 0, while 8080 is kept. The password is only
            // defaulted, not trimmed, so its spaces are kept.
            if (proxyInfo.proxyPort < 0 || proxyInfo.proxyPort > 65535)
                proxyInfo.proxyPort = 0;
        }

        private static bool ReadBool(ref XmlDocument xmlDoc, string nodePath)
        {
            string value = MyXmlHelper.ReadNodeText(ref xmlDoc, nodePath);
            // Only "1" or "true" in any case counts as true; empty, missing or other text gives
            // false.
            return value == "1" || String.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
