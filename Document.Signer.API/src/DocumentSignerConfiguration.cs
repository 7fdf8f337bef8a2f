/*
 * Holds signer settings as an ordered list of name/value elements, and keeps an XML settings file
 * in isolated storage. DocumentSignerConfiguration parses the children of a Configuration root
 * into DocumentSignerConfigurationElement entries. ToString writes them back in the same shape, so
 * its output can feed the string constructor. IsolatedStorageHelper keeps one XmlDocument per
 * instance: the constructor opens the store and makes sure the directory exists. UpdateConfigNode
 * and GetParameter work on the document that LoadConfiguration builds, and SaveConfiguration does
 * nothing until that document exists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Document.Signer.API
{
    public class DocumentSignerConfiguration
    {
        /// <summary>
        /// These names are looked up through FindConfigurationElement, so they must match an
        /// element name exactly, including case.
        /// </summary>
        public const string DeleteXmlFilesConfigurationElementName = "DeleteXmlFilesConfigurationElement";
        public const string EncodingConfigurationElementName = "EncodingConfigurationElement";
        public const string ChangeEncodingConfigurationElementName = "ChangeEncodingConfigurationElement";

        /// <summary>
        /// Kept in document order; elements with duplicate names are all kept.
        /// </summary>
        private List<DocumentSignerConfigurationElement> _elements;

        public DocumentSignerConfiguration()
        {
            _elements = new List<DocumentSignerConfigurationElement>();
        }

        public DocumentSignerConfiguration(string configuration)
            : this()
        {
            XmlDocument document = new XmlDocument();
            // With no resolver, LoadXml does not fetch any external DTD or entity that the
            // configuration text references.
            document.XmlResolver = null;

            // A null or empty string leaves the element list empty instead of failing to parse.
            if (string.IsNullOrEmpty(configuration))
                return;

            document.LoadXml(configuration);
            // The path is absolute, so only a root element named Configuration is read.
            XmlNode configNode = document.SelectSingleNode("/Configuration");
            DocumentSignerConfigurationElement element;

            // Each child node becomes one element from its name and InnerText, so
            // <Encoding>utf-8</Encoding> gives Name Encoding and Value utf-8; comment nodes are
            // kept too, under the name #comment.
            foreach (XmlNode node in configNode.ChildNodes)
            {
                element = new DocumentSignerConfigurationElement();
                element.Name = node.Name;
                element.Value = node.InnerText;
                _elements.Add(element);
            }

        }

        public List<DocumentSignerConfigurationElement> Elements
        {
            get
            {
                return _elements;
            }
            set
            {
                _elements = value;
            }
        }

        /// <summary>
        /// Writes one child element per entry under a Configuration root, in list order. Each Name
        /// must be a valid XML element name or the writer throws.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            XmlWriter writer = XmlWriter.Create(builder);
            writer.WriteStartElement("Configuration");
            foreach (DocumentSignerConfigurationElement element in _elements)
            {
                writer.WriteElementString(element.Name, element.Value);
            }
            writer.WriteEndElement();
            // Flushed before closing and before the builder is read, so all buffered output
            // reaches the builder.
            writer.Flush();
            writer.Close();

            return builder.ToString();
        }

        /// <summary>
        /// Returns the first element whose Name equals elementName by an ordinal, case-sensitive
        /// comparison, or null when none matches; settings and its Configuration must be non-null.
        /// </summary>
        public static DocumentSignerConfigurationElement FindConfigurationElement(string elementName, Settings settings)
        {
            foreach (DocumentSignerConfigurationElement item in settings.Configuration.Elements)
            {
                if (item.Name == elementName)
                    return item;
            }
            return null;
        }
    }

    public class DocumentSignerConfigurationElement
    {
        private string _name;
        private string _value;

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }
    }


    /// <summary>
    /// Reads and writes one XML settings file in isolated storage. Its root element is
    /// rootNodeName, and each parameter is a child element named after the parameter.
    /// </summary>
    public class IsolatedStorageHelper
    {
        System.IO.IsolatedStorage.IsolatedStorageFile _isoFile;
        System.IO.IsolatedStorage.IsolatedStorageFileStream _isoFileStream;
        String _configDirectory;
        String _configFileName;
        String _rootNodeName;
        XmlDocument _configuration;

        public IsolatedStorageHelper(string configDirectory, string configFileName, string rootNodeName)
        {
            _configDirectory = configDirectory;
            // The path joins directory and file name with a backslash, so dir and cfg.xml give
            // dir\cfg.xml.
            _configFileName = configDirectory + @"\" + configFileName;
            _rootNodeName = rootNodeName;
            try
            {
                // The store is scoped to the current user, application domain and assembly, so
                // another assembly gets a separate store.
                _isoFile = System.IO.IsolatedStorage.IsolatedStorageFile.GetStore(
                    System.IO.IsolatedStorage.IsolatedStorageScope.User |
                    System.IO.IsolatedStorage.IsolatedStorageScope.Domain |
                    System.IO.IsolatedStorage.IsolatedStorageScope.Assembly,
                    null, null);

                // An empty match list means the directory is absent, so it is created; any failure
                // here is rethrown as a general Exception without the original as inner exception.
                string[] dirNames = _isoFile.GetDirectoryNames(configDirectory);
                if (dirNames.Length == 0)
                    _isoFile.CreateDirectory(configDirectory);
            }
            catch
            {
                throw new Exception("Unable to create directory for isolated storage");
            }
        }

        public void LoadConfiguration()
        {
            _configuration = new XmlDocument();
            _configuration.XmlResolver = null;
            try
            {
                // OpenOrCreate creates an empty file on first use, and FileShare.None blocks other
                // opens until the stream is closed.
                _isoFileStream = new System.IO.IsolatedStorage.IsolatedStorageFileStream(
                    _configFileName, System.IO.FileMode.OpenOrCreate,
                    System.IO.FileAccess.ReadWrite, System.IO.FileShare.None,
                    _isoFile);
            }
            catch
            {
                throw new Exception("Unable to load isolated storage file");
            }

            // A new, empty file gets a bare root element such as <Settings/> written as UTF-8. The
            // position is then reset to 0 so Load reads what was just written.
            if (_isoFileStream.Length == 0)
            {
                byte[] data = Encoding.UTF8.GetBytes("<" + _rootNodeName + "/>");
                _isoFileStream.Write(data, 0, data.Length);
                _isoFileStream.Flush();

                _isoFileStream.Position = 0;
            }

            try
            {
                System.IO.StreamReader reader = new System.IO.StreamReader(_isoFileStream);
                _configuration.Load(reader);
                // The stream is closed whether loading succeeds or fails, so SaveConfiguration has
                // to open its own.
                _isoFileStream.Close();
            }
            catch
            {
                _isoFileStream.Close();
                throw new Exception("Unable to load configuration");
            }
        }

        public void SaveConfiguration()
        {
            if (_configuration != null && _isoFile != null)
            {
                // The stream from LoadConfiguration is already closed, so this call has no further
                // effect. The reopen with Truncate empties the existing file, which
                // LoadConfiguration has created, before the document is written.
                _isoFileStream.Close();
                try
                {
                    _isoFileStream = new System.IO.IsolatedStorage.IsolatedStorageFileStream(
                        _configFileName, System.IO.FileMode.Truncate,
                        System.IO.FileAccess.ReadWrite, System.IO.FileShare.None,
                        _isoFile);
                }
                catch
                {
                    throw new Exception("Unable to load isolated storage file");
                }

                try
                {
                    System.IO.StreamWriter writer = new System.IO.StreamWriter(_isoFileStream);
                    _configuration.Save(writer);
                    // The writer is flushed first so its buffered text reaches the stream before
                    // the stream itself is flushed and closed.
                    writer.Flush();
                    _isoFileStream.Flush();
                    _isoFileStream.Close();
                }
                catch
                {
                    _isoFileStream.Close();
                    throw new Exception("Unable to save configuration");
                }
            }
        }

        public void UpdateConfigNode(string paramName, string text)
        {
            // Looks up rootNodeName/paramName under the root. When it is absent, an empty element
            // is created and appended there, so the next save keeps it.
            XmlNode paramNode = _configuration.SelectSingleNode(_rootNodeName + "/" + paramName);
            if (paramNode == null)
            {
                XmlNode node = _configuration.CreateElement(paramName);
                _configuration.SelectSingleNode(_rootNodeName).AppendChild(node);
                paramNode = node;
            }

            // A null text leaves an existing value unchanged, or a new element empty.
            if (text != null)
                paramNode.InnerText = text;
        }

        public string GetParameter(string param)
        {
            // Returns null when no such element exists, otherwise the element's InnerText, which
            // is an empty string for an element created with null text.
            XmlNode n = _configuration.SelectSingleNode(_rootNodeName + "/" + param);

            if (n == null)
                return null;

            return n.InnerText;
        }
    }
}
