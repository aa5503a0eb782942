/*
 * Shows a login dialog that collects a user name and password, can offer a sign-up link, and
 * passes the entry to a CredentialProvider. The constructors store the provider, validation
 * expression and link. Window_Loaded then copies stored credentials into the boxes and translates
 * the captions. Each edit re-checks whether OK is enabled. OK validates the name, sets
 * DialogResult true, copies both values to the provider and saves or clears them depending on the
 * remember box, while Cancel sets DialogResult false.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using DentalConfig;

namespace WpfFTP.Views
{
    /// <summary>
    /// Interaction logic for UsernamePasswordWindow.xaml
    /// </summary>
    public partial class UsernamePasswordWindow : Window
    {
        private CredentialProvider CredentialProvider { get; set; }
        public string UserNameValidationExpr { get; set; }

		/// <summary>
		/// Backing field for SignupLink; a null or empty value keeps the sign-up area collapsed.
		/// </summary>
		string _signupLink = null;
		string SignupLink
		{
			get { return _signupLink; }
			// The setter drives controls directly, so it needs the elements created by
			// InitializeComponent to exist first.
			set
			{
				_signupLink = value;
				if (String.IsNullOrEmpty(_signupLink))
				{
					signUpContainer.Visibility = Visibility.Collapsed;
				}
				else
				{
					signUpContainer.Visibility = Visibility.Visible;
					hLink.Text = _signupLink;
				}
			}
		}

        public UsernamePasswordWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passes a null link, so the sign-up area stays collapsed.
        /// </summary>
        public UsernamePasswordWindow(CredentialProvider credentialProvider, string userNameValidationExpr)
			:
			this(credentialProvider, null, userNameValidationExpr)
        {
        }

        /// <summary>
        /// Chains to the parameterless constructor first so the named controls exist before the
        /// SignupLink setter touches them.
        /// </summary>
        public UsernamePasswordWindow(CredentialProvider credentialProvider, string signupLink, string userNameValidationExpr)
			:
			this()
        {
            CredentialProvider = credentialProvider;
            UserNameValidationExpr = userNameValidationExpr;
			SignupLink = signupLink;
        }

        public string UserName
        {
            get { return usernameBox.Text; }
            set { usernameBox.Text = value; }
        }

        public string Password
        {
            get { return passwordBox.Password; }
            set { passwordBox.Password = value; }
        }

		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			var url = FTP.Translations["WpfFTP.SignupLink"];
			try
			{
				// Any failure to launch the URL is caught and reported in a message box rather
				// than propagating.
				Process.Start(new ProcessStartInfo(url));
			}
			catch
			{
				MessageBox.Show("Unable to open URL \"" + url + "\".\n\nThe URL specified in the strings file should be valid and starting with http:// or https://");
			}
		}

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            // Validation runs only when an expression was supplied; with a null expression any
            // non-empty user name is accepted.
            if (UserNameValidationExpr != null
                && !CredentialProvider.IsValidUserName(usernameBox.Text, UserNameValidationExpr))
            {
                string message = @"Provided user name contains illegal chracters or does not satisfies rule {0}. Please check the provided user name and try again.";
                // The English text is the fallback that TryTranslate may replace by ref; the
                // result needs the {0} placeholder that receives the expression.
                ConfigBase.Translation.TryTranslate(@"Username.InvalidDataMessage", ref message);
                MessageBox.Show(string.Format(message, UserNameValidationExpr));
                return;
            }

            this.DialogResult = true;

            //save password info if asked
            CredentialProvider.Password = passwordBox.Password;
            CredentialProvider.Username = usernameBox.Text;
            // A null IsChecked counts as unchecked, so the credentials are cleared in that case.
            if (rememberPassword.IsChecked.GetValueOrDefault(false))
            {
                CredentialProvider.SaveCredentials(true);
            }
            else
            {
                CredentialProvider.ClearCredentials(true);
            }

            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            Close();
        }

        void passwordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            SetOKEnabled();
        }

        private void usernameBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SetOKEnabled();
        }

        private void SetOKEnabled()
        {
            // Both fields must be non-empty; whitespace-only input still enables OK.
            if (usernameBox.Text != String.Empty && passwordBox.Password != String.Empty)
            {
                buttonOK.IsEnabled = true;
            }
            else
            {
                buttonOK.IsEnabled = false;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Assigning the boxes raises their change handlers, so OK is enabled once the stored
            // name and password are both non-empty.
            if (CredentialProvider != null)
            {
                passwordBox.Password = CredentialProvider.Password;
                usernameBox.Text = CredentialProvider.Username;
                rememberPassword.IsChecked = CredentialProvider.RememberCredentials;
            }

            // The captions set in XAML serve as translation keys and are replaced by the
            // translated text.
            Title = FTP.Translations[Title];
            VisualTreeConfigurator.Walk(gBox);
            buttonCancel.Content = FTP.Translations[buttonCancel.Content.ToString()];
            buttonOK.Content = FTP.Translations[buttonOK.Content.ToString()];
            sText.Content = FTP.Translations[sText.Content.ToString()];
        }
    }
}
