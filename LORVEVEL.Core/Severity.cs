/*
 * Severity levels; the default value is Warning, since it comes first.
 */
namespace LORVEVEL.Core;

public enum Severity
{
    Warning,
    Error,
    None
}
