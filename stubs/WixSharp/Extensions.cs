// Stand-in for WixSharp's XML helpers, as the project calls them.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace WixSharp
{
    public delegate void XDocumentGeneratedDlgt(XDocument document);

    public static class Extensions
    {
        /// <summary>The first element down the '/'-separated path of local names, or null.</summary>
        public static XElement Select(this XContainer container, string path)
        {
            XElement result = null;
            foreach (var name in path.Split('/'))
            {
                result = container.Elements().FirstOrDefault(e => e.Name.LocalName == name);
                if (result == null) return null;
                container = result;
            }
            return result;
        }

        /// <summary>The NAME=VALUE pairs of a ';'-separated list.</summary>
        internal static IEnumerable<KeyValuePair<string, string>> Pairs(string list)
        {
            return (list ?? "").Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => new KeyValuePair<string, string>(pair.Split('=')[0].Trim(), pair.Substring(pair.IndexOf('=') + 1).Trim()));
        }

        public static XElement AddAttributes(this XElement element, IDictionary<string, string> attributes)
        {
            foreach (var attribute in attributes)
                element.SetAttributeValue(attribute.Key, attribute.Value);
            return element;
        }
    }
}
