/*
 * The status and recommended-action rules of SchemaComparisonService, which test their cases in
 * different orders.
 */
using DatabaseSync.Models;
using DatabaseSync.Services;

namespace DatabaseSync.Tests;

/// <summary>
/// Checks DetermineStatus and GetRecommendedAction on hand-filled TableComparisonResult values, one
/// InlineData row per case, with no database involved.
/// </summary>
public class SchemaComparisonRulesTests
{
    /// <summary>
    /// A schema change outranks equal counts, giving SchemaDifferent. Equal counts give
    /// RowCountMatch, but the action is Skip only with rows, and CopyData at 0 and 0. 500 against
    /// 480 differs, so it becomes TruncateAndCopy. An empty destination with source rows is
    /// ReadyToCopy.
    /// </summary>
    [Theory]
    [InlineData(false, false, 5, 0, SyncStatus.MissingInDestination, SyncAction.DropCreateAndCopy)]
    [InlineData(true, true, 5, 5, SyncStatus.SchemaDifferent, SyncAction.DropCreateAndCopy)]
    [InlineData(true, false, 5, 5, SyncStatus.RowCountMatch, SyncAction.Skip)]
    [InlineData(true, false, 0, 0, SyncStatus.RowCountMatch, SyncAction.CopyData)]
    [InlineData(true, false, 5, 0, SyncStatus.ReadyToCopy, SyncAction.CopyData)]
    [InlineData(true, false, 500, 480, SyncStatus.RowCountDifferent, SyncAction.TruncateAndCopy)]
    public void Status_and_action_follow_their_rules(
        bool existsInDestination, bool schemaChanged, long sourceRows, long destinationRows, SyncStatus status, SyncAction action)
    {
        var service = new SchemaComparisonService(new SchemaService());
        // Only the four fields the rules read are set; everything else keeps its default.
        var result = new TableComparisonResult
        {
            ExistsInDestination = existsInDestination,
            HasSchemaChanges = schemaChanged,
            SourceRowCount = sourceRows,
            DestinationRowCount = destinationRows
        };

        Assert.Equal(status, service.DetermineStatus(result));
        Assert.Equal(action, service.GetRecommendedAction(result));
    }
}
