/*
 * Loads XML files and reads or appends values by XPath with forgiving defaults. GetXmlContent
 * produces the document, the Read methods select a single node from it, and GetXNodeAttribute does
 * the attribute lookup they share. Missing nodes or attributes read as an empty string, 0 or
 * false, while the string readers return null when the lookup itself throws, for instance on a
 * malformed XPath.
 */
using System;
using System.Xml;

namespace MyXml
{
    static class MyXmlHelper
    {
        public static bool GetXmlContent(string xmlFile, out XmlDocument xmlDoc)
        {
            bool result = false;
            xmlDoc = new XmlDocument();

            // Makes up to three immediate load attempts; setting i to 3 ends the loop after the
            // first success.
            for(short i=0; i < 3; i++)
            {
                try
                {
                    xmlDoc.Load(xmlFile);
                    i = 3;
                    result = true;
                }
                catch { }
            }

            // On failure the out parameter is set to null, so callers must check the return value
            // before using the document.
            if (!result)
                xmlDoc = null;

            return result;
        }

        public static string GetXNodeAttribute(ref XmlNode node, string attribute)
        {
            if (node == null || String.IsNullOrEmpty(attribute))
                return "";

            XmlAttributeCollection attributes = node.Attributes;
            // Attributes is null for nodes that cannot carry attributes, such as text nodes.
            if (attributes == null)
                return "";

            XmlNode att = attributes.GetNamedItem(attribute);
            if (att == null)
                return "";
            else
                return att.InnerText.Trim();
        }

        public static string ReadNodeText(ref XmlDocument xmlDoc, string nodePath)
        {
            try
            {
                XmlNode node = xmlDoc.SelectSingleNode(nodePath);
                return node == null ? "" : node.InnerText.Trim();
            }
            catch { return null; }
        }

        public static int ReadNodeTextToInt(ref XmlDocument xmlDoc, string nodePath)
        {
            try
            {
                XmlNode node = xmlDoc.SelectSingleNode(nodePath);
                string strValue = node == null ? "" : node.InnerText.Trim();
                // Empty text reads as 0, and text that is not an integer or that overflows Int32,
                // such as "3000000000", also gives 0 through the catch.
                return String.IsNullOrEmpty(strValue) ? 0 : Convert.ToInt32(strValue.Trim());
            }
            catch { return 0; }
        }

        public static long ReadNodeTextToLong(ref XmlDocument xmlDoc, string nodePath)
        {
            try
            {
                XmlNode node = xmlDoc.SelectSingleNode(nodePath);
                string strValue = node == null ? "" : node.InnerText.Trim();
                return String.IsNullOrEmpty(strValue) ? 0 : Convert.ToInt64(strValue.Trim());
            }
            catch { return 0; }
        }

        public static string ReadNodeAtrribute(ref XmlDocument xmlDoc, string nodePath, string attributeName)
        {
            try
            {
                XmlNode node = xmlDoc.SelectSingleNode(nodePath);

                return GetXNodeAttribute(ref node, attributeName);
            }
            catch { return null; }
        }

        public static bool ReadNodeAtrributeToBool(ref XmlDocument xmlDoc, string nodePath, string attributeName)
        {
            try
            {
                XmlNode node = xmlDoc.SelectSingleNode(nodePath);

                string strValue = GetXNodeAttribute(ref node, attributeName);
                // The value arrives trimmed, so " TRUE " counts as true; only "1" and a
                // case-insensitive "true" give true.
                return strValue == "1" || strValue.ToLower() == "true";
            }
            catch { return false; }
        }

        public static XmlElement AppendTextChild(
            ref XmlDocument xmlDoc,
            ref XmlElement root,
            string nodeName,
            string textValue)
        {
            try
            {
                XmlElement child = xmlDoc.CreateElement(nodeName);

                // Null text becomes an empty element and other text is trimmed; null is returned
                // if creating or appending fails.
                child.InnerText = (string.IsNullOrEmpty(textValue)?"":textValue.Trim());
                root.AppendChild(child);
                return child;
            }
            catch { return null; }
        }

        public static XmlElement AppendAttributeChild(
            ref XmlDocument xmlDoc,
            ref XmlElement root,
            string nodeName,
            string attributedName,
            string attributeValue)
        {
            // Unlike the other helpers, failures here are rethrown to the caller rather than
            // turned into null.
            try
            {
                XmlElement child = xmlDoc.CreateElement(nodeName);
                child.SetAttribute(attributedName, attributeValue);
                root.AppendChild(child);

                return child;
            }
            catch { throw; }
        }
    }
}
