/*
 * Builds a generic host that serves runThat's tools over MCP on stdio and shares one ToolRunner
 * between the tool classes. The read tools are always registered, and the change tools only when
 * the settings allow writes. RunAsync waits until the host stops and then returns 0.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;

namespace RunThat.Mcp;

/// <summary>Hosts runThat's tools over the Model Context Protocol on stdio.</summary>
public static class RunThatMcpServer
{
    /// <summary>Serves until the client disconnects or the cancellation token fires.</summary>
    public static async Task<int> RunAsync(McpSettings settings, CancellationToken cancellationToken = default)
    {
        // A single runner is created per server and registered as a singleton, so every tool call
        // shares it.
        var runner = new ToolRunner(settings);
        // DisableDefaults keeps out the default configuration sources and logging providers,
        // leaving the console logger below as the only log output.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });

        // Stdout carries the protocol, so every log line must go to stderr.
        builder.Logging.ClearProviders();
        // With the threshold at Trace, messages of every level go to stderr.
        builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);
        // Only warnings and above are logged.
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        builder.Services.AddSingleton(runner);
        var server = builder.Services
            .AddMcpServer(options =>
            {
                // The reported version is the informational version with anything after '+'
                // dropped, so "x+y" becomes "x"; if the attribute is missing, "0.0.0" is used.
                options.ServerInfo = new Implementation
                {
                    Name = "runthat",
                    Title = "runthat",
                    Version = typeof(RunThatMcpServer).Assembly
                        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                        .Split('+')[0] ?? "0.0.0",
                };
                options.ServerInstructions =
                    "runthat runs C# scripts with pinned, locked NuGet packages. " +
                    "Scripts declare packages with '#:package Id@Version' lines and have a <script>.lock.json next to them. " +
                    "run_script always uses the lock exactly; after changing packages, call lock_script (add_package does this for you). " +
                    "To change a script, call read_script and pass its hash to save_script as expected_hash. " +
                    "Use Dump() in scripts to print values as tables.";
            })
            .WithStdioServerTransport()
            .WithTools<ReadTools>();

        // In read-only mode ChangeTools is never registered, so its tools are never offered.
        if (!settings.ReadOnly)
        {
            server.WithTools<ChangeTools>();
        }

        await builder.Build().RunAsync(cancellationToken);
        return 0;
    }
}
