/*
 * The main window's view model. It keeps the connection profiles and the chosen source and
 * destination with their passwords (typed, remembered for this session, saved, or asked for by
 * PasswordPromptDialog), and runs every job from the window: profiles, test connections, compare
 * databases and one table's columns, synchronize by each table's action, cancel, and the logs.
 * Dialogs and message boxes stay in the small methods at the end, so everything else runs
 * without WPF.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DatabaseSync.Models;
using DatabaseSync.Services;

namespace DatabaseSync.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly IConnectionService _connectionService;
    private readonly ICredentialService _credentialService;
    private readonly ISchemaService _schemaService;
    private readonly ISchemaComparisonService _comparisonService;
    private readonly ISynchronizationService _synchronizationService;
    private readonly ILoggingService _loggingService;
    /// <summary>Passwords the prompt was told to remember, by profile name, for this run only.</summary>
    private readonly Dictionary<string, string> _sessionPasswords = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _cancellation;

    [ObservableProperty]
    private string? _sourcePassword;

    [ObservableProperty]
    private string? _destinationPassword;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = "Ready";

    [ObservableProperty]
    private TransferProgress? _progress;

    [ObservableProperty]
    private ConnectionProfile? _selectedSourceProfile;

    [ObservableProperty]
    private ConnectionProfile? _selectedDestinationProfile;

    [ObservableProperty]
    private TableComparisonResult? _selectedComparison;

    public ObservableCollection<ConnectionProfile> Profiles { get; } = [];
    public ObservableCollection<TableComparisonResult> Comparisons { get; } = [];
    public ObservableCollection<ColumnComparisonResult> ColumnComparisons { get; } = [];
    public ObservableCollection<LogEntry> Logs { get; } = [];
    public SyncAction[] Actions { get; } = Enum.GetValues<SyncAction>();
    public string LogFolderPath => _loggingService.GetLogFolderPath();

    public MainViewModel(
        IConnectionService connectionService,
        ICredentialService credentialService,
        ISchemaService schemaService,
        ISchemaComparisonService comparisonService,
        ISynchronizationService synchronizationService,
        ILoggingService loggingService)
    {
        _connectionService = connectionService;
        _credentialService = credentialService;
        _schemaService = schemaService;
        _comparisonService = comparisonService;
        _synchronizationService = synchronizationService;
        _loggingService = loggingService;
    }

    partial void OnSelectedSourceProfileChanged(ConnectionProfile? value) => _ = FillPasswordAsync(value, source: true);

    partial void OnSelectedDestinationProfileChanged(ConnectionProfile? value) => _ = FillPasswordAsync(value, source: false);

    /// <summary>Puts the remembered or saved password of a newly chosen profile in its box.</summary>
    private async Task FillPasswordAsync(ConnectionProfile? profile, bool source)
    {
        var password = profile is null ? null
            : _sessionPasswords.TryGetValue(profile.Name, out var remembered) ? remembered
            : await _credentialService.RetrieveCredentialAsync(profile.EncryptedPassword);
        if (source) SourcePassword = password; else DestinationPassword = password;
    }

    [RelayCommand]
    public async Task LoadProfilesAsync()
    {
        var (sourceName, destinationName) = (SelectedSourceProfile?.Name, SelectedDestinationProfile?.Name);
        Profiles.Clear();
        foreach (var profile in await _connectionService.LoadConnectionProfilesAsync()) Profiles.Add(profile);
        SelectedSourceProfile = Profiles.FirstOrDefault(p => p.Name == sourceName);
        SelectedDestinationProfile = Profiles.FirstOrDefault(p => p.Name == destinationName);
    }

    [RelayCommand]
    private Task NewProfileAsync() => EditProfileAsync(new ConnectionProfile());

    [RelayCommand]
    private async Task EditProfileAsync(ConnectionProfile? profile)
    {
        if (profile is null || ShowEditProfileDialog(profile) is not { } edited) return;
        try
        {
            // A renamed profile replaces the old one rather than standing beside it.
            if (profile.Name != "" && !edited.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase))
                await _connectionService.DeleteConnectionProfileAsync(profile);
            await _connectionService.SaveConnectionProfileAsync(edited);
        }
        catch (Exception ex)
        {
            // A profiles file that cannot be read or written is reported and left as it is.
            StatusMessage = "Error: " + ex.Message;
            return;
        }
        await LoadProfilesAsync();
        StatusMessage = $"Profile '{edited.Name}' saved.";
    }

    [RelayCommand]
    private async Task DeleteProfileAsync(ConnectionProfile? profile)
    {
        if (profile is null) return;
        await _credentialService.DeleteCredentialAsync(profile.EncryptedPassword);
        await _connectionService.DeleteConnectionProfileAsync(profile);
        _sessionPasswords.Remove(profile.Name);
        await LoadProfilesAsync();
        StatusMessage = $"Profile '{profile.Name}' deleted.";
    }

    [RelayCommand]
    private Task TestConnectionsAsync() => RunAsync(async () =>
    {
        var results = new List<string>();
        foreach (var source in new[] { true, false })
        {
            if (await ResolveAsync(source) is not (var profile, var password)) return;
            var ok = await _connectionService.TestConnectionAsync(profile.Server, profile.Database, profile.AuthenticationType, profile.Username, password);
            results.Add($"{(source ? "Source" : "Destination")}: {(ok ? "connected" : "failed")}");
        }
        StatusMessage = string.Join(", ", results);
    });

    [RelayCommand]
    private Task CompareDatabasesAsync() => RunAsync(async () =>
    {
        if (await ConnectionStringsAsync() is not (var source, var destination)) return;
        Comparisons.Clear();
        foreach (var result in await _comparisonService.CompareDatabasesAsync(source, destination)) Comparisons.Add(result);
        StatusMessage = $"Compared {Comparisons.Count} tables.";
    });

    [RelayCommand]
    private Task CompareColumnsAsync() => RunAsync(async () =>
    {
        if (SelectedComparison is not { } table || await ConnectionStringsAsync() is not (var source, var destination)) return;
        ColumnComparisons.Clear();
        foreach (var result in await _comparisonService.CompareTableSchemaAsync(source, destination, table.Schema, table.TableName))
            ColumnComparisons.Add(result);
        StatusMessage = $"Compared the columns of {table.Schema}.{table.TableName}.";
    });

    /// <summary>
    /// Prepares each compared table by its action (truncate, drop and create, or create), then
    /// copies all those that take data in one run of the synchronization service.
    /// </summary>
    [RelayCommand]
    private Task SynchronizeAsync() =>
        SelectedDestinationProfile is { IsGuarded: true } guarded && !Confirm($"'{guarded.Name}' is a guarded profile. Write to this database?")
            ? Task.CompletedTask
            : RunAsync(SynchronizeComparedTablesAsync);

    private async Task SynchronizeComparedTablesAsync()
    {
        if (await ConnectionStringsAsync() is not (var source, var destination)) return;
        _cancellation = new CancellationTokenSource();
        var token = _cancellation.Token;
        var tables = new List<TableInfo>();
        foreach (var table in Comparisons.Where(c => c.UserAction != SyncAction.Skip).ToList())
        {
            var (schema, name) = (table.Schema, table.TableName);
            if (table.UserAction == SyncAction.TruncateAndCopy)
                await _schemaService.TruncateTableAsync(destination, schema, name, token);
            if (table.UserAction is SyncAction.DropCreateAndCopy or SyncAction.CreateTableOnly)
            {
                var exists = await _schemaService.TableExistsAsync(destination, schema, name, token);
                if (exists && table.UserAction == SyncAction.DropCreateAndCopy)
                    await _schemaService.DropTableAsync(destination, schema, name, token);
                if (!exists || table.UserAction == SyncAction.DropCreateAndCopy)
                    await _schemaService.CreateTableAsync(destination,
                        await _schemaService.GenerateCreateTableScriptAsync(source, schema, name, token), token);
            }
            if (table.UserAction != SyncAction.CreateTableOnly)
                tables.Add(table.SourceTableInfo ?? new TableInfo { Schema = schema, TableName = name, RowCount = table.SourceRowCount });
        }
        await _synchronizationService.SynchronizeTablesAsync(source, destination, tables, new SyncOptions(),
            new Progress<TransferProgress>(p => Progress = p), AddLog, token);
        StatusMessage = $"Synchronized {tables.Count} tables.";
    }

    [RelayCommand]
    private void Cancel() => _cancellation?.Cancel();

    [RelayCommand]
    private async Task ExportLogsAsync()
    {
        if (AskExportPath() is not { } path) return;
        await _loggingService.ExportLogsAsync(path);
        ReloadLogs();
        StatusMessage = $"Logs exported to {path}.";
    }

    [RelayCommand]
    private void ClearLogs()
    {
        _loggingService.ClearLogs();
        Logs.Clear();
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        _loggingService.OpenLogFolder();
        ReloadLogs();
    }

    private void AddLog(LogEntry entry)
    {
        _loggingService.Log(entry);
        Logs.Add(entry);
    }

    /// <summary>Export and open-folder failures are logged by the service, so the list is read again.</summary>
    private void ReloadLogs()
    {
        Logs.Clear();
        foreach (var entry in _loggingService.GetLogs()) Logs.Add(entry);
    }

    private async Task RunAsync(Func<Task> job)
    {
        IsBusy = true;
        try
        {
            await job();
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Cancelled.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Error: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task<(string Source, string Destination)?> ConnectionStringsAsync()
    {
        if (await ResolveAsync(true) is not (var source, var sourcePassword) || await ResolveAsync(false) is not (var destination, var destinationPassword))
            return null;
        return (ConnectionString(source, sourcePassword), ConnectionString(destination, destinationPassword));
    }

    private string ConnectionString(ConnectionProfile profile, string password) =>
        _connectionService.GetConnectionString(profile.Server, profile.Database, profile.AuthenticationType, profile.Username, password);

    /// <summary>
    /// The chosen profile of one side and its password; a SQL login with an empty password is
    /// asked for it. Null when no profile is chosen or the prompt is cancelled.
    /// </summary>
    private async Task<(ConnectionProfile, string)?> ResolveAsync(bool source)
    {
        var profile = source ? SelectedSourceProfile : SelectedDestinationProfile;
        if (profile is null)
        {
            StatusMessage = $"Choose a {(source ? "source" : "destination")} profile.";
            return null;
        }
        var password = (source ? SourcePassword : DestinationPassword) ?? string.Empty;
        if (profile.AuthenticationType != AuthenticationType.SqlServer || password != "") return (profile, password);

        if (PromptForPassword(profile.Name) is not (var typed, var remember, var save)) return null;
        if (source) SourcePassword = typed; else DestinationPassword = typed;
        if (remember) _sessionPasswords[profile.Name] = typed;
        if (save)
        {
            profile.EncryptedPassword = await _credentialService.StoreCredentialAsync(profile.Name, typed);
            profile.SavePassword = true;
            await _connectionService.SaveConnectionProfileAsync(profile);
        }
        return (profile, typed);
    }

    // --- WPF dialogs ---

    private ConnectionProfile? ShowEditProfileDialog(ConnectionProfile profile)
    {
        var dialog = new EditProfileDialog(profile, _credentialService) { Owner = Application.Current.MainWindow };
        return dialog.ShowDialog() == true ? dialog.EditedProfile : null;
    }

    private static (string, bool, bool)? PromptForPassword(string profileName)
    {
        var dialog = new PasswordPromptDialog(profileName) { Owner = Application.Current.MainWindow };
        return dialog.ShowDialog() == true ? (dialog.Password, dialog.RememberForSession, dialog.SavePasswordToDisk) : null;
    }

    private static bool Confirm(string message) =>
        MessageBox.Show(message, "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    private string? AskExportPath()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            InitialDirectory = LogFolderPath,
            FileName = $"transfer-log-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
            Filter = "Text files (*.txt)|*.txt"
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
