using System;
using System.IO;

namespace DentalConfig
{
    public class ConfigBase
    {
        /// <summary>
        /// The program's texts, read once from the strings file beside this library (CodeBase, not
        /// Location, which is a shadow copy's folder when the assembly is shadow-copied).
        /// </summary>
        public static Translation Translation { get; } = new Translation(Path.Combine(
            Path.GetDirectoryName(new Uri(typeof(ConfigBase).Assembly.CodeBase).LocalPath), "WpfFTP.Strings.txt"));
    }
}
