using System.Text;
using System.Text.Json;

namespace VideoWorkbench;

/// <summary>
/// One serializer setup for every saved file, fingerprint and deep copy, and atomic writes: each
/// save goes to a uniquely named temporary file in the same folder, is flushed to disk and then
/// moved over the target, so a crash or a failed serialization leaves the old file as it was.
/// </summary>
internal static class JsonStore
{
    // Files over 20,000,000 bytes are refused before they are read into memory, as in
    // StudioStorage.ReadAsync.
    private const long MaximumBytes = 20_000_000;

    /// <summary>
    /// Property names are matched without case and written as declared (no naming policy); enums
    /// stay numbers and the default encoder is kept, so callers can copy these options with a
    /// relaxed encoder for prompts. The instance is read-only, so stored hashes of serialized
    /// values stay the same for the life of the program. Fields are included, so a tuple used as
    /// a fingerprint (CreatorProduction.Key) is written with its values rather than as {}.
    /// </summary>
    internal static JsonSerializerOptions Options { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, IncludeFields = true };
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }

    /// <summary>
    /// The value is serialized in full before the file system is touched, so a value that cannot
    /// be serialized leaves the existing file untouched.
    /// </summary>
    internal static async Task SaveAsync<T>(string path, T value, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(value, Options);
        await ReplaceAsync(path, stream => stream.WriteAsync(data, token).AsTask(), token).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing file gives create(). A stored record must carry the expected Revision; a record
    /// of another revision is refused rather than read with the wrong meaning.
    /// </summary>
    internal static async Task<T> LoadVersionedAsync<T>(string path, int revision, Func<T> create, CancellationToken token)
    {
        if (!File.Exists(path)) return create();
        if (new FileInfo(path).Length > MaximumBytes) throw new IOException("保存记录过大，请检查文件。");
        byte[] data = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
        try
        {
            using JsonDocument document = JsonDocument.Parse(data);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new IOException("保存记录不完整，已保留原文件，请核对后再继续。");
            // The revision property is found without case, as Options reads it.
            bool matches = root.EnumerateObject().Any(property => property.Name.Equals("Revision", StringComparison.OrdinalIgnoreCase)
                && property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt32(out int stored) && stored == revision);
            if (!matches) throw new IOException("保存记录来自其他版本，已保留原文件，请核对后再继续。");
            return root.Deserialize<T>(Options) ?? throw new IOException("保存记录不完整，已保留原文件，请核对后再继续。");
        }
        catch (JsonException error) { throw new IOException("保存记录不完整，已保留原文件，请核对后再继续。", error); }
    }

    /// <summary>
    /// Returns true only when the record was written and the file reads back byte for byte. A
    /// write the disk refuses gives false, so the caller stops before any paid call.
    /// </summary>
    internal static async Task<bool> SaveVersionedAsync<T>(string path, T value, CancellationToken token)
    {
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(value, Options);
        try
        {
            await ReplaceAsync(path, stream => stream.WriteAsync(data, token).AsTask(), token).ConfigureAwait(false);
            return (await File.ReadAllBytesAsync(path, token).ConfigureAwait(false)).AsSpan().SequenceEqual(data);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.TraceWarning("无法保存记录：{0}", error.Message);
            return false;
        }
    }

    /// <summary>
    /// Writes UTF-8 text without a byte order mark only if the file does not exist yet; an
    /// existing file is never overwritten and gives false. A write that fails part way removes
    /// the file it created.
    /// </summary>
    internal static bool CreateNew(string path, string text)
    {
        if (File.Exists(path)) return false;
        FileStream stream;
        try { stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
        catch (IOException) when (File.Exists(path)) { return false; }
        try
        {
            using (stream)
            {
                stream.Write(new UTF8Encoding(false).GetBytes(text));
                stream.Flush(true);
            }
            return true;
        }
        catch
        {
            try { File.Delete(path); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    private static async Task ReplaceAsync(string path, Func<FileStream, Task> write, CancellationToken token)
    {
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        string temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                await write(stream).ConfigureAwait(false);
                await stream.FlushAsync(token).ConfigureAwait(false);
                stream.Flush(true);
            }
            // The move replaces the old file in one step, so readers see the old or the new
            // record, never a partial one.
            File.Move(temporary, full, true);
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { System.Diagnostics.Trace.TraceWarning("无法清理临时文件：{0}", error.Message); }
        }
    }
}
