/*
 * Asks for one saved profile's password in a modal dialog. The caller passes the profile name,
 * shows the dialog, and reads Password, RememberForSession and SavePasswordToDisk only if
 * ShowDialog returns true. Cancel leaves these at their defaults: empty, false and false.
 */
using System.Security;
using System.Windows;

namespace DatabaseSync;

public partial class PasswordPromptDialog : Window
{
    public string Password { get; private set; } = string.Empty;
    public bool RememberForSession { get; private set; }
    public bool SavePasswordToDisk { get; private set; }

    public PasswordPromptDialog(string profileName)
    {
        InitializeComponent();
        Title = "Password Required";
        ProfileNameText.Text = profileName;
        PasswordBox.Focus();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        Password = PasswordBox.Password;
        // An indeterminate remember box counts as remembering, while an indeterminate save box
        // counts as not saving.
        RememberForSession = RememberSessionCheckBox.IsChecked ?? true;
        SavePasswordToDisk = SavePasswordCheckBox.IsChecked ?? false;
        // Only the two flags are written to debug output, never the password.
        System.Diagnostics.Debug.WriteLine($"Password dialog OK clicked:");
        System.Diagnostics.Debug.WriteLine($"  RememberForSession: {RememberForSession}");
        System.Diagnostics.Debug.WriteLine($"  SavePasswordToDisk: {SavePasswordToDisk}");
        
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void PasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Enter works the same as clicking OK and closes the dialog with a true result.
            OkButton_Click(sender, e);
        }
    }
}
