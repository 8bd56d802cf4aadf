/*
 * Lists four setup steps and abstracts, for each step, inspecting local state, opening a URL and
 * opening settings under a WPF owner window.
 */
using System.Windows;
namespace VideoWorkbench;
internal enum V5AiSetupStep { Ark=0, Speech=1, Music=2, MediaKit=3 }
internal interface IV5AiSetupEnvironment
{
 V5AiSetupLocalState Inspect(V5AiSetupStep step);
 void OpenOfficial(string url);
 void OpenSettings(Window owner,V5AiSetupStep step);
}
