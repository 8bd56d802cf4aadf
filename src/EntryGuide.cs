/*
 * Immutable records holding one entry's guide: its texts, capability and step lists, notes and an
 * associated video file name.
 */
namespace VideoWorkbench;

sealed record EntryGuideCapability(string Title,string Description);
sealed record EntryGuideStep(string Title,string Description);
sealed record EntryGuide(string Entry,string Title,string Summary,string Audience,string Prerequisites,IReadOnlyList<EntryGuideCapability> Capabilities,IReadOnlyList<EntryGuideStep> Steps,IReadOnlyList<string> Notes,string VideoFilename);
