using System.Data.Common;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using SqlServerClient = Microsoft.Data.SqlClient.SqlConnection;

namespace RunThat.Database;

/// <summary>The outcome of one connection probe.</summary>
public sealed record ConnectionTest(
    string? Connection,
    string? Provider,
    string? From,
    bool Ok,
    string? ServerVersion,
    long ElapsedMilliseconds,
    string? Error);
