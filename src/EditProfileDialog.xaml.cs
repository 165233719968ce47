/*
 * Lets the user edit a connection profile by building a new ConnectionProfile instead of changing
 * the one passed in. The constructor fills the controls from the original profile, and the
 * authentication combo box and change-password checkbox enable or disable the fields that depend
 * on them. Save validates the input, builds EditedProfile, and either carries the stored encrypted
 * password over or replaces it through the credential service. Callers should read EditedProfile
 * only when the dialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DatabaseSync.Models;
using DatabaseSync.Services;

namespace DatabaseSync
{
    public partial class EditProfileDialog : Window
    {
        /// <summary>
        /// Null until Save gets past validation; it can already be set when Save is abandoned at
        /// the empty-password prompt.
        /// </summary>
        public ConnectionProfile? EditedProfile { get; private set; }
        private readonly ConnectionProfile _originalProfile;
        private readonly ICredentialService _credentialService;

        public EditProfileDialog(ConnectionProfile profile, ICredentialService credentialService)
        {
            InitializeComponent();
            _originalProfile = profile;
            _credentialService = credentialService;
            
            // Must run after InitializeComponent, because the named controls exist only after that
            // call.
            LoadProfile();
        }

        private void LoadProfile()
        {
            ProfileNameTextBox.Text = _originalProfile.Name;
            ServerTextBox.Text = _originalProfile.Server;
            DatabaseTextBox.Text = _originalProfile.Database;
            
            // Any type other than Windows maps to index 1, SQL Server Authentication; setting
            // SelectedIndex raises SelectionChanged, which sets the enabled state of the username
            // and password controls.
            if (_originalProfile.AuthenticationType == AuthenticationType.Windows)
            {
                AuthTypeComboBox.SelectedIndex = 0;
            }
            else
            {
                AuthTypeComboBox.SelectedIndex = 1;
            }
            
            UsernameTextBox.Text = _originalProfile.Username;
            GuardCheckBox.IsChecked = _originalProfile.IsGuarded;
            
            UpdatePasswordStatus();
        }

        private void UpdatePasswordStatus()
        {
            // Reports the password stored on the original profile, not the edits in progress, and
            // is computed only once, at load.
            var hasPassword = !string.IsNullOrEmpty(_originalProfile.EncryptedPassword);
            
            if (hasPassword)
            {
                PasswordStatusText.Text = "✓ Password is currently saved (encrypted)";
                CurrentPasswordStatus.Background = System.Windows.Media.Brushes.LightGreen;
            }
            else
            {
                PasswordStatusText.Text = "⚠ No password saved - you'll be prompted when using this profile";
                CurrentPasswordStatus.Background = System.Windows.Media.Brushes.LightYellow;
            }
        }

        private void AuthTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early if the event arrives before the controls declared after the combo box
            // have been created.
            if (UsernameLabel == null || UsernameTextBox == null)
                return;

            // Index 1 is SQL Server Authentication; index 0 or no selection (-1) is treated as
            // Windows.
            var isSqlAuth = AuthTypeComboBox.SelectedIndex == 1;
            UsernameLabel.IsEnabled = isSqlAuth;
            UsernameTextBox.IsEnabled = isSqlAuth;
            ChangePasswordCheckBox.IsEnabled = isSqlAuth;
            
            // If Windows auth selected, uncheck password change
            if (!isSqlAuth)
            {
                // Unchecking raises Unchecked, so the password panel is disabled as well.
                ChangePasswordCheckBox.IsChecked = false;
            }
        }

        private void ChangePasswordCheckBox_CheckChanged(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable; only true enables the panel.
            var isChanging = ChangePasswordCheckBox.IsChecked == true;
            PasswordPanel.IsEnabled = isChanging;
            
            if (isChanging)
            {
                PasswordBox.Focus();
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Validate inputs
            if (string.IsNullOrWhiteSpace(ProfileNameTextBox.Text))
            {
                // Fields are checked in on-screen order, and the first blank one (whitespace only
                // counts as blank) gets the message and the focus.
                MessageBox.Show("Please enter a profile name.", "Validation Error", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                ProfileNameTextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(ServerTextBox.Text))
            {
                MessageBox.Show("Please enter a server name.", "Validation Error", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                ServerTextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(DatabaseTextBox.Text))
            {
                MessageBox.Show("Please enter a database name.", "Validation Error", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                DatabaseTextBox.Focus();
                return;
            }

            var isSqlAuth = AuthTypeComboBox.SelectedIndex == 1;
            
            // A username is required only for SQL auth; for Windows it is not checked and is saved
            // as empty.
            if (isSqlAuth && string.IsNullOrWhiteSpace(UsernameTextBox.Text))
            {
                MessageBox.Show("Please enter a username for SQL Server Authentication.", 
                    "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                UsernameTextBox.Focus();
                return;
            }

            // Create edited profile
            EditedProfile = new ConnectionProfile
            {
                Name = ProfileNameTextBox.Text.Trim(),
                Server = ServerTextBox.Text.Trim(),
                Database = DatabaseTextBox.Text.Trim(),
                AuthenticationType = isSqlAuth ? AuthenticationType.SqlServer : AuthenticationType.Windows,
                Username = isSqlAuth ? UsernameTextBox.Text.Trim() : string.Empty,
                IsGuarded = GuardCheckBox.IsChecked == true,
                SavePassword = _originalProfile.SavePassword,
                EncryptedPassword = _originalProfile.EncryptedPassword
            };

            // Handle password change
            var changePassword = ChangePasswordCheckBox.IsChecked == true;
            // The new profile starts with the original SavePassword and EncryptedPassword, so
            // leaving Change password unchecked keeps the stored secret as it was; this includes
            // Windows auth, where the checkbox is forced off.
            if (changePassword)
            {
                var newPassword = PasswordBox.Password;
                // A null IsChecked counts as saving.
                var saveNewPassword = SavePasswordCheckBox.IsChecked ?? true;

                // If empty password and SQL auth, warn
                if (string.IsNullOrEmpty(newPassword) && isSqlAuth)
                {
                    // Asked only for SQL auth; answering No returns with the dialog still open and
                    // EditedProfile already assigned.
                    var result = MessageBox.Show(
                        "You haven't entered a password. Continue without saving a password?\n\n" +
                        "You'll be prompted for the password when using this profile.",
                        "No Password", 
                        MessageBoxButton.YesNo, 
                        MessageBoxImage.Question);
                    
                    if (result == MessageBoxResult.No)
                    {
                        PasswordBox.Focus();
                        return;
                    }
                }

                // Encrypt and save new password
                if (saveNewPassword && !string.IsNullOrEmpty(newPassword))
                {
                    // Only a non-empty password the user chose to save is encrypted; a blank
                    // password or an unchecked save box goes to the else branch.
                    EditedProfile.EncryptedPassword = _credentialService.EncryptPassword(newPassword);
                    EditedProfile.SavePassword = true;
                }
                else
                {
                    // An empty entry or an unchecked save box removes any previously saved
                    // password instead of keeping it.
                    EditedProfile.EncryptedPassword = string.Empty;
                    EditedProfile.SavePassword = false;
                }
            }
            // If not changing password, keep existing encrypted password

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
