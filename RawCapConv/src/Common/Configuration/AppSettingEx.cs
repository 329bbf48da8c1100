/*
 * Reads and writes the user-scoped values of an ApplicationSettingsBase object in a config-style
 * XML file, instead of using the framework's own settings provider. Values live under
 * configuration/userSettings/<full type name of the settings class>. Each is a setting element
 * with name and serializeAs attributes and a value child that holds the serialized text. Load
 * copies that text into the object's property values, and Save writes them back while keeping
 * whatever else the file already holds. The parameterless overloads place the file under the local
 * application data folder, using the entry assembly's company, product and major.minor version.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Common.Configuration
{
    public class AppSettingEx
    {
        /// <summary>
        /// Returns the first child element of parent with the given name, creating and appending an
        /// empty one when none exists, so Save can build the configuration path in a file that
        /// lacks it.
        /// </summary>
        static XmlNode ForceCreateNode(XmlDocument doc, XmlNode parent, string name)
        {
            XmlNode Node = parent[name];
            if (Node == null)
                Node = parent.AppendChild(doc.CreateElement(name));
            return Node;
        }

        /// <summary>
        /// Walks down the element names in order, taking the first matching child at each step;
        /// returns null as soon as one is missing, and parent itself when no names are given.
        /// </summary>
        static XmlNode QueryNode(XmlNode parent, params string[] name)
        {
            foreach (string Name in name)
            {
                parent = parent[Name];
                if (parent == null)
                    return null;
            }
            return parent;
        }

        /// <summary>
        /// Builds the same path as GetFixedSettingFileName but without the version suffix, so the
        /// file is shared by every version of the product.
        /// </summary>
        public static string GetFixedSettingFileNameNoVersion()
        {
            FileVersionInfo VersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
            return GetFixedSettingFileName(VersionInfo.CompanyName, VersionInfo.ProductName, null);
        }

        public static string GetFixedSettingFileName(string CompanyName, string ProductName, string Version)
        {
            StringBuilder Path = new StringBuilder();
            Path.Append(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            Path.Append("\\");
            if (CompanyName != null && CompanyName != "")
            {
                Path.Append(CompanyName);
                Path.Append("\\");
            }
            Path.Append(ProductName);
            if (Version != null && Version != "")
                Path.Append(Version);
            Path.Append("\\");
            Path.Append("user.config");
            return Path.ToString();
        }

        public static string GetFixedSettingFileName()
        {
            Assembly Entry = Assembly.GetEntryAssembly();
            Version Ver = Entry.GetName().Version;
            FileVersionInfo VersionInfo = FileVersionInfo.GetVersionInfo(Entry.Location);
            return GetFixedSettingFileName(VersionInfo.CompanyName, VersionInfo.ProductName, Ver.Major + "." + Ver.Minor);
        }

        public static void Load(ApplicationSettingsBase setting)
        {
            Load(setting, GetFixedSettingFileName());
        }

        public static void Load(ApplicationSettingsBase setting, string filename)
        {
            XmlDocument Doc = new XmlDocument();
            // With no resolver, the parser does not fetch external resources such as DTDs
            // referenced by the file.
            Doc.XmlResolver = null;
            try
            {
                using (FileStream stream = new FileStream(filename, FileMode.Open))
                {
                    Doc.Load(stream);
                }
            }
            catch
            {
                // A missing, locked or malformed file leaves every property at its current value.
                return;
            }

            XmlNode SettingsNode = QueryNode(Doc, "configuration", "userSettings", setting.GetType().FullName);
            if (SettingsNode == null)
                return;

            foreach (XmlNode Node in SettingsNode)
            {
                XmlElement Element = Node as XmlElement;
                // Only setting elements count; comments, text and other elements are skipped.
                if (Element == null || Element.Name != "setting")
                    continue;

                XmlAttribute NameAttr = Element.Attributes["name"];
                XmlAttribute SerializeAsAttr = Element.Attributes["serializeAs"];
                XmlElement ValueElement = Element["value"];
                // An entry lacking any of name, serializeAs or a value child is ignored rather
                // than partly applied.
                if (NameAttr == null || SerializeAsAttr == null || ValueElement == null)
                    continue;

                SettingsProperty Property = setting.Properties[NameAttr.Value];
                if (Property == null)
                    continue;
                // The stored mode must equal the property's SerializeAs name, for example "String"
                // or "Xml", so text written in one form is never handed to a property that expects
                // another.
                if (SerializeAsAttr.Value != Property.SerializeAs.ToString())
                    continue;

                // The property may not have a value entry yet; one is created and added so the
                // loaded text has somewhere to go.
                SettingsPropertyValue PropertyValue = setting.PropertyValues[NameAttr.Value];
                if (PropertyValue == null)
                {
                    PropertyValue = new SettingsPropertyValue(Property);
                    setting.PropertyValues.Add(PropertyValue);
                }
                // Only the serialized text is stored here; no conversion to the property's type
                // happens in this method.
                PropertyValue.SerializedValue = ValueElement.InnerText;
            }
        }

        public static void Save(ApplicationSettingsBase setting)
        {
            Save(setting, GetFixedSettingFileName());
        }

        /// <summary>
        /// Opens or creates the file, merges the current property values into its existing XML and
        /// rewrites the whole file; sections of other settings classes and setting elements with
        /// unknown names are kept.
        /// </summary>
        public static void Save(ApplicationSettingsBase setting, string filename)
        {
            FileStream stream;
            try
            {
                // The settings folder may not exist before the first save; any failure to create
                // it or to open the file ends the save without an error.
                Directory.CreateDirectory(Path.GetDirectoryName(filename));
                stream = new FileStream(filename, FileMode.OpenOrCreate);
            }
            catch
            {
                return;
            }

            try
            {
                XmlDocument Doc = new XmlDocument();
                Doc.XmlResolver = null;
                try
                {
                    // A newly created empty file, or content that does not parse, throws here; the
                    // error is swallowed and the required nodes are built below.
                    Doc.Load(stream);
                }
                catch
                {
                }

                bool HasDeclaration = false;
                foreach (XmlNode Node in Doc)
                {
                    if (Node is XmlDeclaration)
                    {
                        HasDeclaration = true;
                        break;
                    }
                }
                // The declaration must come first, before any root element the file already has.
                if (!HasDeclaration)
                    Doc.InsertBefore(Doc.CreateXmlDeclaration("1.0", "utf-8", null), Doc.FirstChild);

                // Ensures configuration/userSettings/<type full name> exists, reusing existing
                // elements where they are found.
                XmlNode SettingsNode = ForceCreateNode(Doc, Doc, "configuration");
                SettingsNode = ForceCreateNode(Doc, SettingsNode, "userSettings");
                SettingsNode = ForceCreateNode(Doc, SettingsNode, setting.GetType().FullName);

                foreach (SettingsPropertyValue PropertyValue in setting.PropertyValues)
                {
                    XmlElement SettingElement = null;
                    // Finds the first setting element whose name attribute matches; later elements
                    // with the same name are left unchanged.
                    foreach (XmlNode Node in SettingsNode)
                    {
                        XmlElement Element = Node as XmlElement;
                        if (Element == null || Element.Name != "setting")
                            continue;
                        XmlAttribute NameAttr = Element.Attributes["name"];
                        if (NameAttr != null && NameAttr.Value == PropertyValue.Name)
                        {
                            SettingElement = Element;
                            break;
                        }
                    }

                    if (SettingElement == null)
                    {
                        SettingElement = Doc.CreateElement("setting");
                        XmlAttribute NameAttr = Doc.CreateAttribute("name");
                        NameAttr.Value = PropertyValue.Name;
                        SettingElement.Attributes.Append(NameAttr);
                        XmlAttribute SerializeAsAttr = Doc.CreateAttribute("serializeAs");
                        // New elements take the property's mode, as existing ones do, so that Load
                        // finds the mode it expects.
                        SerializeAsAttr.Value = PropertyValue.Property.SerializeAs.ToString();
                        SettingElement.Attributes.Append(SerializeAsAttr);
                        SettingsNode.AppendChild(SettingElement);
                    }
                    else
                    {
                        // An existing element's mode is overwritten with the property's current
                        // mode, which matches the check Load makes.
                        XmlAttribute SerializeAsAttr = SettingElement.Attributes["serializeAs"];
                        if (SerializeAsAttr == null)
                        {
                            SerializeAsAttr = Doc.CreateAttribute("serializeAs");
                            SettingElement.Attributes.Append(SerializeAsAttr);
                        }
                        SerializeAsAttr.Value = PropertyValue.Property.SerializeAs.ToString();
                    }

                    XmlElement ValueElement = SettingElement["value"];
                    if (ValueElement == null)
                    {
                        ValueElement = Doc.CreateElement("value");
                        SettingElement.AppendChild(ValueElement);
                    }
                    // A null serialized value is written as an empty value element; the entry
                    // itself is kept.
                    if (PropertyValue.SerializedValue != null)
                        ValueElement.InnerText = PropertyValue.SerializedValue.ToString();
                    else
                        ValueElement.InnerText = "";
                }

                // The file was opened without truncation, so it is cut to zero length before
                // writing; otherwise a shorter document would leave the tail of the old one behind
                // it.
                stream.SetLength(0);
                XmlTextWriter Writer = new XmlTextWriter(stream, Encoding.UTF8);
                Writer.Formatting = Formatting.Indented;
                Writer.Indentation = 4;
                Doc.Save(Writer);
                Writer.Flush();
            }
            finally
            {
                // The stream is owned by this method and closed whether or not writing succeeds.
                stream.Dispose();
            }
        }
    }
}
