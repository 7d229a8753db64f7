using System.Linq;
using System.Xml;

namespace C1.Silverlight.XapOptimizer.UI
{
    public static class StringExtensions
    {
        /// <summary>
        /// Drops the characters XML cannot hold.
        /// </summary>
        public static string RemoveIllegalXmlChars(this string text)
        {
            return new string(text.Where(XmlConvert.IsXmlChar).ToArray());
        }
    }
}
