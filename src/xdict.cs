/*
 * Turns plist XML text into nested values. open loads the text with DTD processing ignored and no
 * resolver, then keeps the single dict found directly under the plist root. toDictionary flattens
 * that dict's keys into a map. ToDict pairs each key element with the element that follows it, and
 * ToValue converts values recursively: dict to dict, array to object[], true and false to
 * pboolean, data to bytes, and anything else to its inner text. Elements drops every child node
 * that is not an element, so whitespace and comments between entries never count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace iExplorer
{
    /// <summary>
    /// The top-level dictionary of an XML plist.
    /// </summary>
    internal class xdict
    {
        private XmlElement _dict;

        private xdict(XmlElement dictElement)
        {
            _dict = dictElement;
        }

        // null when the text is not a plist whose top is a dictionary
        public static xdict open(TextReader reader)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            // never resolve or fetch the DTD
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;

            XmlDocument doc = new XmlDocument();
            // Whitespace is kept, so string values keep their spaces and line breaks when read
            // through InnerText.
            doc.PreserveWhitespace = true;
            try
            {
                using (XmlReader xmlReader = XmlReader.Create(reader, settings))
                {
                    doc.Load(xmlReader);
                }
            }
            catch (XmlException)
            {
                // Only malformed XML gives null here; other exceptions from the reader pass out to
                // the caller.
                return null;
            }

            XmlElement plist = doc.DocumentElement;
            if (plist == null || plist.Name != "plist")
            {
                return null;
            }
            List<XmlElement> top = Elements(plist);
            // A plist root holding anything other than exactly one dict is rejected.
            if (top.Count != 1 || top[0].Name != "dict")
            {
                return null;
            }
            return new xdict(top[0]);
        }

        // top-level keys and their values
        public Dictionary<string, object> toDictionary()
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            dict d = ToDict(_dict);
            for (int i = 0; i < d.key.Length; i++)
            {
                // The indexer is used, so a repeated key keeps its last value instead of throwing.
                result[d.key[i]] = d.Items[i];
            }
            return result;
        }

        private static dict ToDict(XmlElement element)
        {
            List<string> keys = new List<string>();
            List<object> items = new List<object>();
            string pendingKey = null;
            foreach (XmlElement child in Elements(element))
            {
                if (child.Name == "key")
                {
                    // A second key replaces the pending one: key a, key b, string x yields only b
                    // mapped to x.
                    pendingKey = child.InnerText;
                }
                else if (pendingKey != null)
                {
                    keys.Add(pendingKey);
                    items.Add(ToValue(child));
                    pendingKey = null;
                }
            }
            dict d = new dict();
            d.key = keys.ToArray();
            d.Items = items.ToArray();
            return d;
        }

        private static object ToValue(XmlElement element)
        {
            switch (element.Name)
            {
                case "dict":
                    return ToDict(element);
                case "array":
                    List<object> values = new List<object>();
                    foreach (XmlElement child in Elements(element))
                    {
                        values.Add(ToValue(child));
                    }
                    return values.ToArray();
                case "true":
                    return new pboolean { Value = true };
                case "false":
                    return new pboolean { Value = false };
                case "data":
                    // A null separator splits on whitespace, so line breaks and indents inside the
                    // base64 are removed before decoding; bad base64 throws FormatException out of
                    // this method.
                    return Convert.FromBase64String(string.Concat(element.InnerText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)));
                default:
                    // string, integer, real and date are kept as their text
                    return element.InnerText;
            }
        }

        private static List<XmlElement> Elements(XmlElement parent)
        {
            List<XmlElement> result = new List<XmlElement>();
            foreach (XmlNode node in parent.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element != null)
                {
                    // Only element nodes are collected, in document order.
                    result.Add(element);
                }
            }
            return result;
        }
    }
}
