// Stand-in for Chilkat's Xml: reads a small XML document over System.Xml.
using System;
using System.Xml;

namespace Chilkat
{
    public class Xml : IDisposable
    {
        private XmlElement mRoot;
        private XmlElement mCurrent;

        public string Content
        {
            get { return mCurrent != null ? mCurrent.InnerText : string.Empty; }
        }

        public bool LoadXml(string xmlData)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlData);
                mRoot = doc.DocumentElement;
                mCurrent = mRoot;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Looks for the tag among the children of the loaded root element; when found, Content
        /// gives that child's text.
        /// </summary>
        public bool FindChild2(string tag)
        {
            XmlElement child = mRoot != null ? mRoot[tag] : null;
            if (child == null) return false;
            mCurrent = child;
            return true;
        }

        public void Dispose()
        {
            mRoot = null;
            mCurrent = null;
        }
    }
}
