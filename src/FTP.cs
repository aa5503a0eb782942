using DentalConfig;

namespace WpfFTP
{
    public static class FTP
    {
        /// <summary>
        /// The texts of both windows: the program's Translation.
        /// </summary>
        public static Translation Translations
        {
            get { return ConfigBase.Translation; }
        }
    }
}
