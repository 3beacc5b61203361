// Stand-in for the missing Primavera library, written from its callers: one PROJWBS row.
using Microsoft.FSharp.Core;

namespace Primavera.WBS;

/// <summary>A WBS node; ParentNodeId is the index of its parent, ValueNone at the project's root.</summary>
public sealed record WbsNode(string ShortCode, FSharpValueOption<int> ParentNodeId);
