// Stand-in for the maker's licensing and logging libraries (Framework.Core): the log session of a
// run and the run event. Events go through Serilog to a daily file in the per-user Logs folder;
// nothing is sent anywhere.
using Framework;
using KeyLibrary;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Framework.Core;

public sealed class LogSessionOptions(BelrovelFolders folders, Guid machineId, Products product, string version, UsageDataSettings usageData)
{
    public BelrovelFolders Folders { get; } = folders;
    public Guid MachineId { get; } = machineId;
    public Products Product { get; } = product;
    public string Version { get; } = version;
    public UsageDataSettings UsageData { get; } = usageData;
    public string? LicenseKey { get; init; }
    public string? ActivationId { get; init; }
    /// <summary>The only caller turns console output off; the stand-in writes to its log file alone.</summary>
    public bool WriteToConsole { get; init; }
}

public sealed class LogSession
{
    private readonly IdentityEnricher identity;
    private readonly Logger logger;

    public ILogger Logger => logger;

    private LogSession(LogSessionOptions options)
    {
        identity = new IdentityEnricher { LicenseKey = options.LicenseKey, ActivationId = options.ActivationId };

        var configuration = new LoggerConfiguration()
            .Enrich.With(identity)
            .Enrich.WithProperty("MachineId", options.MachineId)
            .Enrich.WithProperty("Product", options.Product)
            .Enrich.WithProperty("Version", options.Version)
            .WriteTo.File(Path.Combine(options.Folders.Logs, "session-.log"), rollingInterval: RollingInterval.Day, shared: true);

        logger = configuration.CreateLogger();
    }

    public static LogSession Start(LogSessionOptions options) => new(options);

    /// <summary>Events from now on carry the new key and activation id.</summary>
    public void ChangeIdentity(string licenseKey, string? activationId)
    {
        identity.LicenseKey = licenseKey;
        identity.ActivationId = activationId;
    }

    /// <summary>Flushes and closes the log, waiting at most the given time.</summary>
    public async Task CloseAsync(int timeoutMs)
    {
        if (ReferenceEquals(Serilog.Log.Logger, logger)) {
            Serilog.Log.Logger = Serilog.Core.Logger.None;
        }

        try {
            await Task.Run(logger.Dispose).WaitAsync(TimeSpan.FromMilliseconds(timeoutMs));
        } catch (TimeoutException) {
        }
    }

    private sealed class IdentityEnricher : ILogEventEnricher
    {
        public string? LicenseKey { get; set; }
        public string? ActivationId { get; set; }

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // Only whether there is a key is logged, never the key itself.
            logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("Licensed", LicenseKey is not null));
            logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("ActivationId", ActivationId));
        }
    }
}

public enum RunSource
{
    Headless,
}

/// <summary>The event that records one analysis run.</summary>
public sealed class AnalysisRun(Products product, string version, RunSource source, string kind, string outcome, long analysisMs)
{
    public Products Product { get; } = product;
    public string Version { get; } = version;
    public RunSource Source { get; } = source;
    public string Kind { get; } = kind;
    public string Outcome { get; } = outcome;
    public long AnalysisMs { get; } = analysisMs;
    public string? InvokedBy { get; init; }
    public long? ExportMs { get; init; }
    public int XerFiles { get; init; }
    public int Projects { get; init; }
    public int Snapshots { get; init; }
    public int Activities { get; init; }
    public int Relationships { get; init; }

    /// <summary>The user the process runs as.</summary>
    public static string InvokedByFromEnvironment() => Environment.UserName;

    public void Write(ILogger logger) =>
        logger.ForContext("EventType", "AnalysisRun").Information("analysis ran {@run}", this);
}
