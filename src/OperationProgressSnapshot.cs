/*
 * Immutable snapshot of one operation's progress, with optional fraction and counts.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;

namespace VideoWorkbench
{
    sealed record OperationProgressSnapshot(string State,string Stage,double? Fraction,int? Completed,int? Total,TimeSpan Elapsed,bool PauseRequested);
}
