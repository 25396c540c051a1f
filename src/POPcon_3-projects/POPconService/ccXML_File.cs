/*
 * Keeps a profile of named sections, each holding named string values, in an XmlDocument loaded
 * once at construction. Reads walk the tree and return the caller's default when a section or
 * value is missing or does not parse. Each SetValue creates any missing elements and then saves
 * the whole document. A profile whose file did not exist is therefore first written on its first
 * SetValue.
 */
using System.IO;
using System.Xml;

namespace ccXML
{
    // a profile kept as an XML file: <profile><section name=".."><value name="..">..</value></section></profile>
    public class ccXML_File
    {
        private string filename;
        private XmlDocument doc = new XmlDocument();

        public ccXML_File(string thefilename)
        {
            filename = thefilename;
            // An existing file that is empty or is not valid XML makes Load throw.
            if (File.Exists(filename))
            {
                doc.Load(filename);
            }
            else
            {
                doc.AppendChild(doc.CreateElement("profile"));
            }
        }

        /// <summary>
        /// Returns the first child element with this tag and name attribute, so with duplicates the
        /// earlier one wins. With create set, a missing element is appended at the end of the
        /// parent.
        /// </summary>
        private XmlElement Find(XmlNode parent, string tag, string name, bool create)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node.Name == tag && ((XmlElement)node).GetAttribute("name") == name)
                {
                    return (XmlElement)node;
                }
            }

            if (!create)
            {
                return null;
            }

            XmlElement newnode = doc.CreateElement(tag);
            newnode.SetAttribute("name", name);
            parent.AppendChild(newnode);
            return newnode;
        }

        public string GetValue(string section, string name, string defaultvalue)
        {
            XmlElement sect = Find(doc.DocumentElement, "section", section, false);
            XmlElement value = (sect == null) ? null : Find(sect, "value", name, false);
            return (value == null) ? defaultvalue : value.InnerText;
        }

        public int GetValue(string section, string name, int defaultvalue)
        {
            int ret;
            // A missing value comes back as "", which fails TryParse, so the default applies;
            // "12x" also gives the default.
            return int.TryParse(GetValue(section, name, ""), out ret) ? ret : defaultvalue;
        }

        public bool GetValue(string section, string name, bool defaultvalue)
        {
            bool ret;
            // The bool SetValue stores value.ToString(), "True" or "False", and TryParse reads
            // either case back.
            return bool.TryParse(GetValue(section, name, ""), out ret) ? ret : defaultvalue;
        }

        // written at once, as a Windows profile is
        public void SetValue(string section, string name, string value)
        {
            // The inner Find creates the section if needed, and the outer one creates the value
            // inside it.
            Find(Find(doc.DocumentElement, "section", section, true), "value", name, true).InnerText = value;
            // The file is rewritten on every call, so storing n values saves the document n times.
            doc.Save(filename);
        }

        public void SetValue(string section, string name, int value)
        {
            SetValue(section, name, value.ToString());
        }

        public void SetValue(string section, string name, bool value)
        {
            SetValue(section, name, value.ToString());
        }
    }
}
