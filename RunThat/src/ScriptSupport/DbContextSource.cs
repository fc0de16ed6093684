using System.Data.Common;
using Microsoft.EntityFrameworkCore;

namespace RunThat.ScriptSupport;

/// <summary>
/// A named database connection typed by EF Core: the name, the provider, and the generated
/// context's Configure and constructor, which turn the connection string into a context.
/// Compiled only into scripts with a model, which bring the EF Core packages.
/// </summary>
public sealed class DbContextSource<TContext, TConnection>
    where TContext : DbContext
    where TConnection : DbConnection
{
    private readonly string _name;
    private readonly Action<DbContextOptionsBuilder<TContext>, string> _configure;
    private readonly Func<DbContextOptions<TContext>, TContext> _create;

    /// <summary>
    /// Builds a source from the connection's name, its provider, a factory for connections, the
    /// context's Configure and its constructor. The context opens its own connection through
    /// Configure, so the provider and the connection factory are taken as Db gives them and not kept.
    /// </summary>
    public DbContextSource(string name, string provider, Func<string, TConnection> connection,
        Action<DbContextOptionsBuilder<TContext>, string> configure, Func<DbContextOptions<TContext>, TContext> create)
    {
        _name = name;
        _configure = configure;
        _create = create;
    }

    /// <summary>A new context over the connection, from its <c>RUNTHAT_CONNECTION_&lt;NAME&gt;</c> variable (see <see cref="Connections.Get"/>). Not thread-safe: use one per task.</summary>
    /// <exception cref="InvalidOperationException">The connection isn't available to this run.</exception>
    public TContext CreateContext()
    {
        var options = new DbContextOptionsBuilder<TContext>();
        _configure(options, Connections.Get(_name));
        return _create(options.Options);
    }

    /// <summary>
    /// Run <paramref name="body"/> once per item on its own new context and collect the results
    /// in the items' order. <paramref name="maxParallel"/> 0 means one per processor.
    /// </summary>
    public async Task<TResult[]> SelectAsync<T, TResult>(IEnumerable<T> items,
        Func<TContext, T, Task<TResult>> body, int maxParallel = 0,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(body);
        if (maxParallel < 0)
            throw new ArgumentOutOfRangeException(nameof(maxParallel), "Use 0 for one per processor, or a positive number.");
        var list = items.ToList();
        var results = new TResult[list.Count];
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = maxParallel == 0 ? Environment.ProcessorCount : maxParallel,
            CancellationToken = cancellationToken,
        };
        await Parallel.ForEachAsync(Enumerable.Range(0, list.Count), options, async (index, token) =>
        {
            // A context is not thread-safe, so each item gets its own, disposed when its body ends.
            await using var db = CreateContext();
            results[index] = await body(db, list[index]).ConfigureAwait(false);
        }).ConfigureAwait(false);
        return results;
    }
}
