using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace PelriVik.Utilities
{
    /// <summary>
    /// Reads and writes the server's Settings.xml: string nodes by XPath, encrypted values, and the
    /// whole file as the server's own settings object.
    /// </summary>
    public static class SettingsHelper
    {
        private static readonly byte[] SETTINGS_KEY = Encoding.UTF8.GetBytes("TorvoTro.Settings");

        /// <summary>
        /// Gives null when the node is missing.
        /// </summary>
        public static string ReadStringNode(XPathNavigator nav, string xpath)
        {
            return nav.SelectSingleNode(xpath)?.Value;
        }

        /// <summary>
        /// Elements of a plain path such as /Settings/Mail/SmtpServer/Port are created where they
        /// are missing; a null value is written as empty text.
        /// </summary>
        public static void WriteStringNode(XmlDocument xdoc, string xpath, string value)
        {
            XmlNode node = xdoc.SelectSingleNode(xpath);
            if (node == null)
            {
                XmlNode parent = xdoc;
                foreach (string name in xpath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    XmlNode child = parent.SelectSingleNode(name);
                    if (child == null)
                        child = parent.AppendChild(xdoc.CreateElement(name));
                    parent = child;
                }
                node = parent;
            }
            node.InnerText = value ?? string.Empty;
        }

        public static void WriteEncryptedStringNode(XmlDocument xdoc, string xpath, string value)
        {
            WriteStringNode(xdoc, xpath, EncryptedString(value));
        }

        public static string ReadDecryptedStringNode(XPathNavigator nav, string xpath)
        {
            return DecryptedString(ReadStringNode(nav, xpath));
        }

        /// <summary>
        /// Aes through EncryptionHelper, written as comma separated byte values.
        /// </summary>
        public static string EncryptedString(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            EncryptionHelper helper = new EncryptionHelper { DefaultEncoding = Encoding.UTF8 };
            return EncryptionHelper.BytesArray2String(helper.EncryptString(SETTINGS_KEY, value, SymetricalCryptographyTypes.Aes));
        }

        /// <summary>
        /// A value that is not a list of byte values is plain text and comes back as it is.
        /// </summary>
        public static string DecryptedString(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            string[] parts = value.Split(',');
            byte[] bytes = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!byte.TryParse(parts[i], out bytes[i]))
                    return value;
            }
            EncryptionHelper helper = new EncryptionHelper { DefaultEncoding = Encoding.UTF8 };
            return helper.DecryptString(SETTINGS_KEY, bytes, SymetricalCryptographyTypes.Aes);
        }

        /// <summary>
        /// Loads Settings.xml into the public type of the assembly named like the file's root
        /// element; null when the assembly has no such type.
        /// </summary>
        public static object ReadSettingFile(string path, Assembly assembly)
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(path);
            string rootName = xdoc.DocumentElement.Name;
            Type settingsType = assembly.GetTypes().FirstOrDefault(t => t.IsPublic && t.IsClass && !t.IsAbstract
                && t.Name == rootName && t.GetConstructor(Type.EmptyTypes) != null);
            if (settingsType == null)
                return null;
            using (XmlReader reader = new XmlNodeReader(xdoc))
            {
                return new XmlSerializer(settingsType, new XmlRootAttribute(rootName)).Deserialize(reader);
            }
        }

        public static void SaveSettingFile(string path, object settings)
        {
            XmlSerializer serializer = new XmlSerializer(settings.GetType(), new XmlRootAttribute(settings.GetType().Name));
            using (FileStream stream = File.Create(path))
            {
                serializer.Serialize(stream, settings);
            }
        }
    }
}
