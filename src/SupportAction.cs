namespace VideoWorkbench;

/// <summary>
/// An action the smart assistant proposes: Id names it (open_tool, settings, search, ratio…) and
/// Value carries its argument, such as a tool name or a ratio; the main window decides whether it
/// is allowed.
/// </summary>
internal sealed record SupportAction(string Id, string Value);
