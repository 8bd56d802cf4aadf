/*
 * Voice identified by Id, displayed by Name, optionally marked Official.
 */
namespace VideoWorkbench;

public sealed record DubbingVoice(string Id, string Name, bool Official = false)
{ public override string ToString() => Name; [System.Text.Json.Serialization.JsonIgnore] public string Display => Name; }
