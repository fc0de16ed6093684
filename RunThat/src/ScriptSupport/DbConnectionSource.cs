using System.Data.Common;

namespace RunThat.ScriptSupport;

/// <summary>
/// A named database connection: the name, the provider, and a factory that turns the
/// connection string into a live connection. <see cref="ConnectionString"/> and the
/// <see cref="DbConnection"/> it produces are plain ADO.NET.
/// </summary>
public sealed class DbConnectionSource<TConnection>
    where TConnection : DbConnection
{
    private readonly Func<string, TConnection> _create;

    /// <summary>Builds a source from the connection's name, its provider and a factory for connections.</summary>
    public DbConnectionSource(string name, string provider, Func<string, TConnection> create)
    {
        Name = name;
        Provider = provider;
        _create = create;
    }

    /// <summary>The connection's name.</summary>
    public string Name { get; }

    /// <summary>The provider the connection uses.</summary>
    public string Provider { get; }

    /// <summary>The connection string, from the connection's <c>RUNTHAT_CONNECTION_&lt;NAME&gt;</c> variable (see <see cref="ScriptSupport.Connections.Get"/>).</summary>
    /// <exception cref="InvalidOperationException">The connection isn't available to this run.</exception>
    public string ConnectionString => Connections.Get(Name);

    /// <summary>A connection for the provider, not yet open.</summary>
    public TConnection Create() => _create(ConnectionString);

    /// <summary>A connection for the provider, opened.</summary>
    public TConnection Open()
    {
        var connection = Create();
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>Open a connection for the provider, without blocking a thread while it connects.</summary>
    public async Task<TConnection> OpenAsync(CancellationToken cancellationToken = default)
    {
        var connection = Create();
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            // If opening fails or is cancelled, the half-built connection is disposed before the
            // error is rethrown, so a failed open leaks no connection.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Run <paramref name="body"/> once per item, each invocation on its own freshly opened
    /// connection. <paramref name="maxParallel"/> 0 means one per processor.
    /// </summary>
    public Task ForEachAsync<T>(IEnumerable<T> items, Func<TConnection, T, Task> body,
        int maxParallel = 0, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(body);
        var options = Options(maxParallel, cancellationToken);
        return Parallel.ForEachAsync(items, options, async (item, token) =>
        {
            // Each item opens its own connection and disposes it when the body ends, so a single
            // connection never runs two bodies at once. Up to maxParallel connections are open
            // together.
            await using var connection = await OpenAsync(token).ConfigureAwait(false);
            // The body is not passed the loop's token. Once an item has started, cancellation only
            // reaches it through the connection's open step.
            await body(connection, item).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Run <paramref name="body"/> once per item on its own freshly opened connection and
    /// collect the results in the items' order.
    /// </summary>
    public async Task<TResult[]> SelectAsync<T, TResult>(IEnumerable<T> items,
        Func<TConnection, T, Task<TResult>> body, int maxParallel = 0,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(body);
        // Items are materialised first so the index range and the results array match the item
        // count. A lazy source is enumerated once.
        var list = items.ToList();
        var results = new TResult[list.Count];
        var options = Options(maxParallel, cancellationToken);
        await Parallel.ForEachAsync(Enumerable.Range(0, list.Count), options, async (index, token) =>
        {
            await using var connection = await OpenAsync(token).ConfigureAwait(false);
            // Each index is written by exactly one iteration, so the array needs no lock, and
            // results keep the items' order. With items a,b,c, results[1] is always b's result.
            results[index] = await body(connection, list[index]).ConfigureAwait(false);
        }).ConfigureAwait(false);
        return results;
    }

    private static ParallelOptions Options(int maxParallel, CancellationToken cancellationToken)
    {
        // A negative value is rejected here. Parallel treats -1 as unlimited, which would open one
        // connection per item at once.
        if (maxParallel < 0)
            throw new ArgumentOutOfRangeException(nameof(maxParallel), "Use 0 for one per processor, or a positive number.");
        return new ParallelOptions
        {
            MaxDegreeOfParallelism = maxParallel == 0 ? Environment.ProcessorCount : maxParallel,
            CancellationToken = cancellationToken,
        };
    }

    public override string ToString() => $"{Name} ({Provider})";
}
