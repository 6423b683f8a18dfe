using Claunia.PropertyList;

namespace iExplorer
{
    /// <summary>
    /// A property list read from disk, binary or XML, given back as XML text.
    /// </summary>
    internal class BinaryPlist
    {
        private NSObject _root;

        public void Load(string path)
        {
            _root = PropertyListParser.Parse(path);
        }

        public string GetXMLString()
        {
            return _root.ToXmlPropertyList();
        }
    }
}
