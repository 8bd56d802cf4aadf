/*
 * Immutable record pairing one readiness item with its state and next step.
 */
using System.Text.Json;

namespace VideoWorkbench;

internal sealed record ReadinessIssue(string Item, string State, string Next);
