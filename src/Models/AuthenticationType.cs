/*
 * How a connection profile signs in to SQL Server.
 */
namespace DatabaseSync.Models;

public enum AuthenticationType
{
    Windows,
    SqlServer
}
