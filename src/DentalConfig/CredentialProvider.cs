using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using DentalConfig.Utils;

namespace DentalConfig
{
    /// <summary>
    /// The user's stored credentials, with the server and sign-up link cached beside them, in one
    /// XML file. The password is stored as typed.
    /// </summary>
    public class CredentialProvider
    {
        /// <summary>
        /// The user's store, in the user's application-data folder.
        /// </summary>
        public static CredentialProvider Default { get; } = new CredentialProvider(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DentalConfig", "Credentials.xml"));

        /// <summary>
        /// What the file holds.
        /// </summary>
        [XmlRoot("Credentials")]
        public class Store
        {
            public string Username = "";
            public string Password = "";
            public bool RememberCredentials;
            public string Server;
            public string SignupLink;
        }

        readonly string _fileName;
        Store _store = new Store();

        public CredentialProvider(string fileName)
        {
            _fileName = fileName;
            if (File.Exists(fileName))
            {
                try
                {
                    using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                    {
                        _store = (Store)new XmlSerializer(typeof(Store)).Deserialize(fileStream);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(string.Format("Error loading credentials from file '{0}'. Error details: {1}", fileName, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex)));
                }
            }
        }

        public string Username
        {
            get { return _store.Username; }
            set { _store.Username = value; }
        }

        public string Password
        {
            get { return _store.Password; }
            set { _store.Password = value; }
        }

        public bool RememberCredentials
        {
            get { return _store.RememberCredentials; }
        }

        /// <summary>
        /// Keeps Username and Password to be remembered; writeFile writes them to the store now.
        /// </summary>
        public void SaveCredentials(bool writeFile)
        {
            _store.RememberCredentials = true;
            if (writeFile)
            {
                Write();
            }
        }

        /// <summary>
        /// Forgets Username and Password; writeFile removes them from the store now.
        /// </summary>
        public void ClearCredentials(bool writeFile)
        {
            _store.Username = "";
            _store.Password = "";
            _store.RememberCredentials = false;
            if (writeFile)
            {
                Write();
            }
        }

        public bool IsValidUserName(string userName, string expression)
        {
            return Regex.IsMatch(userName, expression);
        }

        public string GetServer()
        {
            return _store.Server;
        }

        public string GetSignupLink()
        {
            return _store.SignupLink;
        }

        void Write()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_fileName));
            using (FileStream fileStream = new FileStream(_fileName, FileMode.Create, FileAccess.Write))
            {
                new XmlSerializer(typeof(Store)).Serialize(fileStream, _store);
            }
        }
    }
}
