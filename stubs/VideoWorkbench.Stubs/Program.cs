// Starts a built program (V5 or V4: 马上爆量V3.exe, on Linux 马上爆量V3) with every stand-in on 127.0.0.1, each
// VIDEOWORKBENCH_* setting pointed at its stand-in, and stops the stand-ins when the program exits:
//   dotnet run --project stubs/VideoWorkbench.Stubs -- PROGRAM [ARGUMENTS...]
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using VideoWorkbench.Stubs;

if (args.Length == 0) { Console.Error.WriteLine("usage: dotnet run --project stubs/VideoWorkbench.Stubs -- PROGRAM [ARGUMENTS...]"); return 2; }
var program = Path.GetFullPath(args[0]);
await using var licence = await LicenceServer.StartAsync();
await using var portal = await BillingPortal.StartAsync();
await using var tornerex = await TornerexService.StartAsync();
await using var volcengine = await VolcengineService.StartAsync();
await using var minimax = await MiniMaxService.StartAsync();
await using var runway = await RunwayService.StartAsync();
await using var mediakit = await MediaKitService.StartAsync();
await using var feed = await UpdateFeed.StartAsync(AssemblyName.GetAssemblyName(Path.ChangeExtension(program, ".dll")).Version!);
await using var recipes = await WorkflowRecipes.StartAsync();
var start = new ProcessStartInfo(program, args.Skip(1));
foreach (var (name, value) in new Dictionary<string, string>
{
    ["VIDEOWORKBENCH_ACCOUNT_SERVER"] = licence.Address.ToString(), ["VIDEOWORKBENCH_TORNEREX_BASE"] = new Uri(tornerex.Address, TornerexService.ApiPath).ToString(),
    ["VIDEOWORKBENCH_VOLC_ARK_BASE"] = volcengine.ApiBase, ["VIDEOWORKBENCH_VOLC_SPEECH_BASE"] = volcengine.ApiBase, ["VIDEOWORKBENCH_VOLC_MUSIC_BASE"] = volcengine.Address.ToString(),
    ["VIDEOWORKBENCH_MINIMAX_BASE"] = minimax.ApiBase, ["VIDEOWORKBENCH_RUNWAY_BASE"] = runway.ApiBase, ["VIDEOWORKBENCH_PORTAL_BASE"] = portal.Address.ToString(),
    ["VIDEOWORKBENCH_MEDIAKIT_BASE"] = mediakit.ApiBase, ["VIDEOWORKBENCH_DOWNLOADS_BASE"] = feed.Address.ToString(), ["VIDEOWORKBENCH_CONFIG_BASE"] = recipes.Address.ToString(),
})
{
    Console.WriteLine($"{name}={value}");
    start.Environment[name] = value;
}

// The local helper as the tests prepare it: the helper stand-ins (stubs/Advanced) in the program's Advanced folder, and
// this machine's Python as the runtime's interpreter, AdvancedRuntime.Python under V2Migration.RuntimeRoot("advanced").
foreach (var helper in Directory.GetFiles(Path.Combine(Here(), "..", "Advanced"), "*.py"))
    File.Copy(helper, Path.Combine(Path.GetDirectoryName(program)!, "Advanced", Path.GetFileName(helper)), true);
var data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
var (stable, previous) = (Path.Combine(data, "DramaCutAssistant", "v1", "advanced"), Path.Combine(data, "VideoWorkbench", "V2", "advanced"));
var python = Path.Combine(Directory.Exists(stable) || !Directory.Exists(previous) ? stable : previous, "python", "python.exe");
using (var which = Process.Start(new ProcessStartInfo("python3", ["-c", "import sys; print(sys.executable)"]) { RedirectStandardOutput = true })!)
{
    Directory.CreateDirectory(Path.GetDirectoryName(python)!);
    File.Delete(python);
    File.CreateSymbolicLink(python, which.StandardOutput.ReadToEnd().Trim());
}

using var child = Process.Start(start)!;
await child.WaitForExitAsync();
return child.ExitCode;

static string Here([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;
