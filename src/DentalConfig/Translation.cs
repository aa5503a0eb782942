using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DentalConfig
{
    /// <summary>
    /// Texts looked up by key from a strings file of key=value lines, taken as they stand, spaces
    /// included; a line without '=' is skipped.
    /// </summary>
    public class Translation
    {
        readonly Dictionary<string, string> _texts = new Dictionary<string, string>();

        public Translation(string fileName)
        {
            foreach (string line in File.ReadAllLines(fileName, Encoding.UTF8))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    _texts[line.Substring(0, separator)] = line.Substring(separator + 1);
                }
            }
        }

        /// <summary>
        /// The text for key, or the key itself when the strings file has none.
        /// </summary>
        public string this[string key]
        {
            get
            {
                string text = key;
                TryTranslate(key, ref text);
                return text;
            }
        }

        /// <summary>
        /// Replaces text and returns true only when the strings file has the key.
        /// </summary>
        public bool TryTranslate(string key, ref string text)
        {
            string found;
            if (!_texts.TryGetValue(key, out found))
            {
                return false;
            }
            text = found;
            return true;
        }
    }
}
