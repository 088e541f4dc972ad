using System.Collections.Generic;
using System.Xml;

namespace RenviNor.OSGi
{
    /// <summary>
    /// One Extension element of a bundle's manifest: its child nodes are the Data.
    /// </summary>
    public class Extension
    {
        public string Point { get; internal set; }

        public IBundle Owner { get; internal set; }

        public List<XmlNode> Data { get; internal set; }
    }
}
