// Stand-in for the missing Primavera library, written from its callers: C# helpers over the F#
// result and option types that the reader returns.
using Microsoft.FSharp.Core;

namespace Primavera;

public static class LanguageInterop
{
    public static bool IsOk<T, E>(FSharpResult<T, E> result, out T value)
    {
        value = result.IsOk ? result.ResultValue : default!;
        return result.IsOk;
    }

    public static bool IsError<T, E>(FSharpResult<T, E> result, out E error)
    {
        error = result.IsError ? result.ErrorValue : default!;
        return result.IsError;
    }

    /// <summary>True when critical activities are those with total float at most the threshold (minutes).</summary>
    public static bool IsTotalFloatMinutesAtMost(CriticalPathType criticalPathType, out int minutes)
    {
        minutes = criticalPathType.TotalFloatMinutes;
        return !criticalPathType.IsLongestPath;
    }

    public static T? ToNullable<T>(this FSharpValueOption<T> value) where T : struct =>
        value.IsSome ? value.Value : null;
}
