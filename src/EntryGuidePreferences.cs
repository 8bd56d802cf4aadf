/*
 * Stores per-entry "don't show again" flags as a JSON set of entry names in one file under the
 * storage root. A read failure in IsSuppressed counts as not suppressed. Saves run one at a time
 * and rewrite the whole set.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

// Local remembrance for narrowly scoped entry introductions; explicit, never a global product preference.
internal static class EntryGuidePreferences
{
	private sealed class Preferences
	{
		public int Schema{get;set;}=1;
		public HashSet<string> SuppressedEntries{get;set;}=new(StringComparer.Ordinal);
	}

	private static string Filename=>Path.Combine(StudioStorage.Root,"入口介绍偏好.json");
	private static readonly SemaphoreSlim saveGate=new(1,1);

	internal static bool IsSuppressed(string entry)
	{
		FeatureEntryGuideCatalog.For(entry);
		try{return Read().SuppressedEntries.Contains(entry);}
		catch(Exception error) when(error is IOException or UnauthorizedAccessException or JsonException)
		{Trace.TraceWarning("入口介绍偏好读取：{0}",error);return false;}
	}

	internal static async Task SetSuppressedAsync(string entry,bool suppressed)
	{
		FeatureEntryGuideCatalog.For(entry);
		// The gate serializes the read-modify-write, so two concurrent saves cannot drop each
		// other's change; IsSuppressed reads without it.
		await saveGate.WaitAsync();
		try
		{
			Preferences state=Read();
			// The set makes a repeated add or remove change nothing.
			if(suppressed)state.SuppressedEntries.Add(entry);
			else state.SuppressedEntries.Remove(entry);
			Directory.CreateDirectory(Path.GetDirectoryName(Filename)!);
			await JsonStore.SaveAsync(Filename,state);
		}
		finally{saveGate.Release();}
	}

	private static Preferences Read()
	{
		if(!File.Exists(Filename))return new();
		// Files over 100,000 bytes are rejected before being read.
		if(new FileInfo(Filename).Length>100_000)throw new IOException("入口介绍偏好文件过大，请检查保存空间。");
		Preferences state=JsonSerializer.Deserialize<Preferences>(File.ReadAllText(Filename),JsonStore.Options);
		// A damaged file throws here, before SetSuppressedAsync reaches its save, so that file is
		// not overwritten.
		if(state is null||state.Schema!=1||state.SuppressedEntries is null||state.SuppressedEntries.Any(string.IsNullOrWhiteSpace))
			throw new IOException("入口介绍偏好内容不完整，原文件已保留。");
		return state;
	}
}
