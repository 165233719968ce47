/*
 * The jobs as the main window runs them: MainViewModel with the program's real services over the
 * SQL Server stand-in. No dialog is opened: passwords are typed and no profile is guarded.
 */
using DatabaseSync.Models;
using DatabaseSync.Services;
using DatabaseSync.ViewModels;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;

namespace DatabaseSync.Tests;

public class MainViewModelTests(SqlServerFixture sql) : IClassFixture<SqlServerFixture>
{
    private static MainViewModel NewViewModel()
    {
        // One CredentialService serves both ConnectionService and the view model, and one
        // SchemaService serves the comparison service.
        var credentials = new CredentialService(new CredentialStorageSettings(), NullLogger<CredentialService>.Instance);
        var schema = new SchemaService();
        return new MainViewModel(new ConnectionService(credentials), credentials, schema, new SchemaComparisonService(schema),
            new SynchronizationService(new BulkCopyService()), new LoggingService());
    }

    private async Task<ConnectionProfile> SaveProfileAsync(string name, string connectionString)
    {
        // Only the database name is taken from the connection string. No password is put in the
        // profile, so the test sets it on the view model instead.
        var profile = new ConnectionProfile
        {
            Name = name, Server = sql.ServerName, Database = new SqlConnectionStringBuilder(connectionString).InitialCatalog,
            AuthenticationType = AuthenticationType.SqlServer, Username = "sa"
        };
        await sql.Connections.SaveConnectionProfileAsync(profile);
        return profile;
    }

    [Fact]
    public async Task Compare_then_synchronize_copies_each_table_by_its_action_and_logs_it()
    {
        // Each source table is shaped for one action. Missing has no destination table, Changed
        // has 3 rows against 1, Same has 1 against 1, and Empty has 1 against an empty table.
        var source = await sql.NewDatabaseAsync("""
            CREATE TABLE Missing (Id int IDENTITY(1,1) NOT NULL PRIMARY KEY, Name nvarchar(20)); INSERT INTO Missing (Name) VALUES (N'a'), (N'b');
            CREATE TABLE Changed (Id int); INSERT INTO Changed VALUES (1), (2), (3);
            CREATE TABLE Same (Id int); INSERT INTO Same VALUES (1);
            CREATE TABLE Empty (Id int); INSERT INTO Empty VALUES (7)
            """);
        var destination = await sql.NewDatabaseAsync("""
            CREATE TABLE Changed (Id int); INSERT INTO Changed VALUES (9);
            CREATE TABLE Same (Id int); INSERT INTO Same VALUES (5);
            CREATE TABLE Empty (Id int)
            """);
        await SaveProfileAsync("vm-source", source);
        await SaveProfileAsync("vm-destination", destination);
        var viewModel = NewViewModel();
        await viewModel.LoadProfilesCommand.ExecuteAsync(null);
        viewModel.SelectedSourceProfile = viewModel.Profiles.Single(p => p.Name == "vm-source");
        viewModel.SelectedDestinationProfile = viewModel.Profiles.Single(p => p.Name == "vm-destination");
        viewModel.SourcePassword = viewModel.DestinationPassword = SqlServerFixture.Password;

        // Comparison needs both selected profiles and both passwords set first.
        await viewModel.CompareDatabasesCommand.ExecuteAsync(null);
        // Results come sorted by table name. Same is skipped because its counts match (1 and 1),
        // even though its values differ (1 against 5).
        Assert.Equal(
            ["Changed TruncateAndCopy", "Empty CopyData", "Missing DropCreateAndCopy", "Same Skip"],
            viewModel.Comparisons.Select(c => $"{c.TableName} {c.UserAction}"));
        await viewModel.SynchronizeCommand.ExecuteAsync(null);

        // Missing now exists in the destination, holding both source rows.
        Assert.Equal(["1,a", "2,b"], await SqlServerFixture.RowsAsync(destination, "Missing"));
        // Changed's old row 9 is gone, so the table was emptied before the copy.
        Assert.Equal(["1", "2", "3"], await SqlServerFixture.RowsAsync(destination, "Changed"));
        Assert.Equal(["7"], await SqlServerFixture.RowsAsync(destination, "Empty"));
        // Same keeps its own value 5 because it was skipped.
        Assert.Equal(["5"], await SqlServerFixture.RowsAsync(destination, "Same"));
        // Only the three copied tables are logged, named with the dbo. schema; the skipped table
        // gets no entry.
        Assert.Equal(["dbo.Changed Success", "dbo.Empty Success", "dbo.Missing Success"], viewModel.Logs.Select(l => $"{l.TableName} {l.Status}"));
    }

    [Fact]
    public async Task Deleting_a_profile_takes_it_out_of_the_list_and_the_saved_profiles()
    {
        var profile = await SaveProfileAsync("vm-delete", await sql.NewDatabaseAsync());
        var viewModel = NewViewModel();
        await viewModel.LoadProfilesCommand.ExecuteAsync(null);

        // The profile to delete is passed as the command parameter, not taken from a selection.
        await viewModel.DeleteProfileCommand.ExecuteAsync(viewModel.Profiles.Single(p => p.Name == profile.Name));

        Assert.DoesNotContain(viewModel.Profiles, p => p.Name == profile.Name);
        // Reloading through the fixture's service shows the profile was also removed from the
        // saved file.
        Assert.DoesNotContain(await sql.Connections.LoadConnectionProfilesAsync(), p => p.Name == profile.Name);
    }
}
