/*
 * The main window's view model: the two passwords that MainWindow keeps in step with its
 * PasswordBoxes, and the busy flag behind the wait cursor and the spinner.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DatabaseSync.Services;

namespace DatabaseSync.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly IConnectionService _connectionService;
    private readonly ICredentialService _credentialService;

    [ObservableProperty]
    private string? _sourcePassword;

    [ObservableProperty]
    private string? _destinationPassword;

    [ObservableProperty]
    private bool _isBusy;

    public MainViewModel(IConnectionService connectionService, ICredentialService credentialService)
    {
        _connectionService = connectionService;
        _credentialService = credentialService;
    }
}
