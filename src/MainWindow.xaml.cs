/*
 * Keeps the two PasswordBox controls and the view model's SourcePassword and DestinationPassword
 * in step in both directions, since PasswordBox.Password cannot be data-bound. It also shows a
 * wait cursor while the view model reports IsBusy. The _isUpdatingPassword flag is what stops a
 * value pushed from the model into a box from being written straight back to the model.
 */
using System.Windows;
using DatabaseSync.ViewModels;

namespace DatabaseSync;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// True only while code sets a PasswordBox from the model, so the PasswordChanged handlers
    /// ignore that change.
    /// </summary>
    private bool _isUpdatingPassword;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;

        // The saved profiles are listed once the window is up.
        Loaded += async (s, e) => await _viewModel.LoadProfilesCommand.ExecuteAsync(null);

        // Sync PasswordBox contents with the ViewModel password properties
        SourcePasswordBox.PasswordChanged += (s, e) =>
        {
            if (!_isUpdatingPassword)
            {
                _viewModel.SourcePassword = SourcePasswordBox.Password;
            }
        };
        DestinationPasswordBox.PasswordChanged += (s, e) =>
        {
            if (!_isUpdatingPassword)
            {
                _viewModel.DestinationPassword = DestinationPasswordBox.Password;
            }
        };

        // Reflect ViewModel password and busy state changes in the UI
        _viewModel.PropertyChanged += (s, e) =>
        {
            // A box that already holds the value is left alone: rewriting it moves the caret to
            // the start while the user types.
            if (e.PropertyName == nameof(MainViewModel.SourcePassword) && SourcePasswordBox.Password != (_viewModel.SourcePassword ?? string.Empty))
            {
                _isUpdatingPassword = true;
                // A null model password clears the box.
                SourcePasswordBox.Password = _viewModel.SourcePassword ?? string.Empty;
                // Reset at once so that later typing by the user reaches the model again.
                _isUpdatingPassword = false;
            }
            else if (e.PropertyName == nameof(MainViewModel.DestinationPassword) && DestinationPasswordBox.Password != (_viewModel.DestinationPassword ?? string.Empty))
            {
                _isUpdatingPassword = true;
                DestinationPasswordBox.Password = _viewModel.DestinationPassword ?? string.Empty;
                _isUpdatingPassword = false;
            }
            else if (e.PropertyName == nameof(MainViewModel.IsBusy))
            {
                // Any other busy state shows the normal arrow.
                Cursor = _viewModel.IsBusy ? System.Windows.Input.Cursors.Wait : System.Windows.Input.Cursors.Arrow;
            }
        };
    }
}
