/*
 * Decides whether a command line asks for headless mode and turns it into a run request (.xer
 * paths, optional output path, optional snapshot date), a help request, or an invalid result with
 * a message. IsHeadless checks only the first argument, while Parse walks all of them, matching
 * flags case-insensitively and taking each option's value from the following argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVEVEL;

/// <summary>
/// Parses the headless command line.
/// </summary>
internal static class HeadlessArguments
{
    private static readonly string[] helpFlags = ["--help", "-h", "/?"];

    internal abstract record Parsed
    {
        /// <summary>
        /// The private constructor keeps the nested Run, Help and Invalid records as the only
        /// results.
        /// </summary>
        private Parsed() { }

        internal sealed record Run(
            IReadOnlyList<string> XerPaths,
            string? OutputPath,
            string? SnapshotDate) : Parsed;
        internal sealed record Help : Parsed;
        internal sealed record Invalid(string Message) : Parsed;
    }

    public static bool IsHeadless(string[] args) =>
        args.Length > 0 && (IsFlag(args[0], "--analyze") || IsFlag(args[0], helpFlags));

    public static Parsed Parse(string[] args)
    {
        if (args.Length == 0) return new Parsed.Invalid("no command was specified");
        if (IsFlag(args[0], helpFlags)) return new Parsed.Help();
        if (!IsFlag(args[0], "--analyze"))
            return new Parsed.Invalid($"unknown command '{args[0]}'");

        var paths = new List<string>();
        string? output = null;
        string? snapshotDate = null;
        for (var i = 1; i < args.Length; i++)
        {
            var argument = args[i];
            // Help returns at once, so any arguments after it are never checked.
            if (IsFlag(argument, helpFlags)) return new Parsed.Help();
            if (IsFlag(argument, "--out", "-o"))
            {
                if (!HasValue(args, i)) return new Parsed.Invalid("--out requires a file path");
                if (output is not null) return new Parsed.Invalid("--out was specified more than once");
                // The pre-increment consumes the value, so the loop does not treat it as a path.
                output = args[++i];
                continue;
            }
            if (IsFlag(argument, "--snapshot", "-s"))
            {
                if (!HasValue(args, i)) return new Parsed.Invalid("--snapshot requires a data date");
                if (snapshotDate is not null)
                    return new Parsed.Invalid("--snapshot was specified more than once");
                snapshotDate = args[++i];
                continue;
            }
            // Any other dash-prefixed token is rejected, so a path starting with "-" cannot be
            // passed.
            if (argument.StartsWith("-"))
                return new Parsed.Invalid($"unknown option '{argument}'");
            paths.Add(argument);
        }

        return paths.Count == 0
            ? new Parsed.Invalid("no .xer files were specified")
            : new Parsed.Run(paths, output, snapshotDate);
    }

    private static bool IsFlag(string arg, params string[] names) =>
        names.Any(name => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A value must exist, be non-blank and not start with "-". For example, "--out -x" reports a
    /// missing path instead of taking "-x".
    /// </summary>
    private static bool HasValue(string[] args, int i) =>
        i + 1 < args.Length && !string.IsNullOrWhiteSpace(args[i + 1]) && !args[i + 1].StartsWith("-");
}
