// Stand-in for the maker's licensing and logging libraries (Framework): a static logging façade
// that forwards to Serilog's static Log, and the usage counters.
using Serilog;
using Serilog.Core;

namespace Framework;

public static class Log
{
    /// <summary>The logger every call here goes to: whatever Serilog.Log.Logger is now.</summary>
    public static ILogger Logger => Serilog.Log.Logger;

    public static void Error(Exception exception, string messageTemplate) =>
        Serilog.Log.Error(exception, messageTemplate);

    [MessageTemplateFormatMethod("messageTemplate")]
    public static void Error<T>(string messageTemplate, T propertyValue) =>
        Serilog.Log.Error(messageTemplate, propertyValue);

    [MessageTemplateFormatMethod("messageTemplate")]
    public static void Warning<T>(string messageTemplate, T propertyValue) =>
        Serilog.Log.Warning(messageTemplate, propertyValue);

    [MessageTemplateFormatMethod("messageTemplate")]
    public static void Information<T0, T1>(string messageTemplate, T0 propertyValue0, T1 propertyValue1) =>
        Serilog.Log.Information(messageTemplate, propertyValue0, propertyValue1);
}

public static class UsageCounterExtensions
{
    /// <summary>Counts one use of a feature by writing a usage event to the logger.</summary>
    public static void IncrementCounter(this ILogger logger, string counter) =>
        logger.ForContext("EventType", "UsageCounter").Information("usage counter {counter} incremented", counter);
}
