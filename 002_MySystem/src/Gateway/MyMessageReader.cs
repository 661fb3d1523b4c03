using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Gateway
{
    class MyMessageReader
    {
        /// <summary>
        /// The library's message file beside MySystem.dll, one element a code:
        /// &lt;Messages&gt;&lt;E00033&gt;text&lt;/E00033&gt;&lt;/Messages&gt;.
        /// </summary>
        private static readonly string MessageFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Message.xml");

        /// <summary>
        /// Returns the text for code from the message file, or defaultText when the file or the
        /// code is missing.
        /// </summary>
        public static string ReadErrorMsg(string code, string defaultText)
        {
            XmlDocument xmlDoc;
            if (!File.Exists(MessageFile) || !MyXml.MyXmlHelper.GetXmlContent(MessageFile, out xmlDoc))
                return defaultText;

            string text = MyXml.MyXmlHelper.ReadNodeText(ref xmlDoc, "/Messages/" + code);
            return String.IsNullOrEmpty(text) ? defaultText : text;
        }
    }
}
