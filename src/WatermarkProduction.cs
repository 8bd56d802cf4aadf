/*
 * Builds on-screen watermarks for a composition and defines the data shapes used to talk to a
 * remote watermark-removal service. WatermarkDialog gathers its controls into a WatermarkOptions
 * and redraws a small preview through WatermarkProduction.Draw after each change. On apply it
 * passes the options to WatermarkProduction.ApplyAsync. That method copies any chosen image into
 * the folder, renders the overlay to a PNG, probes it and places it as one clip on a watermark
 * track. Remove drops such a track, and WatermarkRemovalApi turns each AccountClient reply into
 * one of the JSON-mapped types below.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace VideoWorkbench;
/// <summary>
/// Stateless helpers. ApplyAsync and Remove work on document.Project.Clone() and return a new
/// CompositionDocument rather than editing the passed project.
/// </summary>
static class WatermarkProduction
{
    /// <summary>
    /// Rejects a missing file, a file over 20,000,000 bytes or an extension outside the five listed
    /// before decoding. The extension is lowercased first, so ".PNG" passes. Only the first frame
    /// is returned.
    /// </summary>
    internal static BitmapSource ReadImage(string file)
    {
        if (!File.Exists(file) || new FileInfo(file).Length > 20_000_000L || !new[] { ".png", ".jpg", ".jpeg", ".webp", ".bmp" }.Contains(Path.GetExtension(file).ToLowerInvariant()))
            throw new IOException("请选择20MB以内的PNG、JPG、WebP或BMP图片。");
        using var stream = File.OpenRead(file);
        // OnLoad caching decodes the pixels while the stream is still open, so the frame stays
        // usable after the using declaration disposes the stream.
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        // The long cast keeps the pixel count from overflowing int. For example, 12000 x 12000 =
        // 144,000,000 passes both side checks but fails the 40 million total.
        if (frame.PixelWidth > 12000 || frame.PixelHeight > 12000 || (long)frame.PixelWidth * frame.PixelHeight > 40_000_000) throw new IOException("水印图片尺寸过大，请缩小图片后再选择。");
        // Freezing makes the frame read-only, so it can be used from threads other than the one
        // that decoded it.
        frame.Freeze();
        return frame;
    }
    /// <summary>
    /// Draws the watermark once at natural size into overlay, then replays that drawing scaled,
    /// moved and faded into a transparent bitmap of width by height. area receives the share of the
    /// frame covered by the scaled bounding box.
    /// </summary>
    internal static BitmapSource Draw(WatermarkOptions options, int width, int height, out double area)
    {
        options.Validate();
        var overlay = new DrawingVisual();
        double sourceWidth;
        double sourceHeight;
        using (var context = overlay.RenderOpen())
        {
            if (options.Kind == "文字")
            {
                var color = (Color)ColorConverter.ConvertFromString(options.Color)!;
                // Text is laid out at size 64 with a fixed typeface; only leading and trailing
                // whitespace is trimmed.
                var text = new FormattedText(options.Text.Trim(), CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Microsoft YaHei UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 64, new SolidColorBrush(color), 1);
                // Adds a 6-unit margin on every side, 12 in total, so the 2.5-wide outline, which
                // extends past the glyph edges, is not clipped.
                sourceWidth = Math.Ceiling(text.WidthIncludingTrailingWhitespace + 12);
                sourceHeight = Math.Ceiling(text.Height + 12);
                var geometry = text.BuildGeometry(new Point(6, 6));
                // The outline contrasts with the fill: white when the fill is the second palette
                // entry, black for every other color.
                context.DrawGeometry(new SolidColorBrush(color), new Pen(options.Color == "#111827" ? Brushes.White : Brushes.Black, 2.5), geometry);
            }
            else
            {
                // The image is read again on every draw, so the file and size limits apply to each
                // preview as well.
                var image = ReadImage(options.Image);
                sourceWidth = image.PixelWidth;
                sourceHeight = image.PixelHeight;
                // The image is drawn at one unit per pixel, so sourceWidth and sourceHeight match
                // the drawn rectangle whatever its DPI.
                context.DrawImage(image, new Rect(0, 0, sourceWidth, sourceHeight));
            }
        }
        // Scale is the smaller of two fits: options.Width percent of the frame width, and 25% of
        // the frame height. Example: a 1920x1080 frame, Width 25 and a 300x100 source give
        // min(480/300 = 1.6, 270/100 = 2.7) = 1.6, so the result is 480x160.
        var scale = Math.Min(width * options.Width / 100 / sourceWidth, height * .25 / sourceHeight);
        var visibleWidth = sourceWidth * scale;
        var visibleHeight = sourceHeight * scale;
        // Continuing the example, 480*160 / (1920*1080) ≈ 0.037, so the watermark covers about
        // 3.7% of the frame.
        area = visibleWidth * visibleHeight / ((double)width * height);
        var target = new DrawingVisual();
        using (var context = target.RenderOpen())
        {
            // Opacity is a percentage, so 90 becomes 0.9.
            context.PushOpacity(options.Opacity / 100);
            // X and Y are percentages of the free space, not of the frame. At 0 the watermark
            // touches the left or top edge, and at 100 it touches the right or bottom edge without
            // spilling over. In the example, X 100 shifts it by 1920 - 480 = 1440. The translation
            // is pushed before the scale, so it is measured in unscaled frame units.
            context.PushTransform(new TranslateTransform((width - visibleWidth) * options.X / 100, (height - visibleHeight) * options.Y / 100));
            context.PushTransform(new ScaleTransform(scale, scale));
            context.DrawDrawing(overlay.Drawing);
            // The three Pops undo the scale, the translation and the opacity in reverse order,
            // matching the three pushes.
            context.Pop();
            context.Pop();
            context.Pop();
        }
        // 96 DPI makes one unit equal one pixel. Everything outside the watermark stays
        // transparent in the premultiplied format.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(target);
        bitmap.Freeze();
        return bitmap;
    }
    /// <summary>
    /// Updates the track whose Id equals existing, or inserts a new track when none matches. The
    /// returned document keeps the original aspect ratio, cursor and library.
    /// </summary>
    internal static async Task<CompositionDocument> ApplyAsync(CompositionDocument document, WatermarkOptions options, Guid existing, string folder, CancellationToken token)
    {
        document.Validate();
        options.Validate();
        // The 1 ms tolerance absorbs rounding in times typed as text.
        if (options.End > document.Project.Duration + .001) throw new ArgumentException("水印结束时间不能超过当前画面时长。");
        var project = document.Project.Clone();
        var old = project.Tracks.FirstOrDefault(t => t.Id == existing);
        // A non-empty id must name an unlocked track that already carries a watermark; otherwise
        // nothing is written.
        if (existing != Guid.Empty && (old?.Watermark is null || old.Locked)) throw new IOException("原水印不存在或已锁定，请重新选择。");
        Directory.CreateDirectory(folder);
        var saved = options.Clone();
        if (saved.Kind == "图片")
        {
            // Checks the image again before hashing, so an oversized or undecodable file fails
            // before anything is copied.
            ReadImage(saved.Image);
            var hash = await ProjectTransport.HashAsync(saved.Image, token);
            // The copy is named by the first 16 characters of the content hash. The same picture
            // applied twice reuses one file, and an existing copy is never overwritten.
            var copy = Path.Combine(folder, $"水印图片_{hash[..16]}{Path.GetExtension(saved.Image).ToLowerInvariant()}");
            if (!File.Exists(copy)) File.Copy(saved.Image, copy);
            // The stored options point at the copy, so the track no longer depends on the user's
            // original path.
            saved.Image = copy;
        }
        // Makes the same plan call as the dialog preview but with 1080 instead of 360. The applied
        // overlay is larger than the preview, and the percentage-based layout keeps the same
        // proportions.
        var plan = CreationPipeline.PreviewPlan(document.Project, document.AspectRatio, 1080);
        var rendered = Draw(saved, plan.Width, plan.Height, out _);
        // A fresh Guid name means each apply writes a new PNG and never replaces one that an
        // earlier clip references.
        var file = Path.Combine(folder, $"水印_{Guid.NewGuid():N}.png");
        CoverProduction.SavePng(rendered, file);
        var info = await new Transcoder().ProbeAsync(file, token);
        // Cancellation is checked after the probe and before the project is changed.
        token.ThrowIfCancellationRequested();
        var track = old ?? new CompositionTrack();
        // The track name keeps at most the first 20 characters of the trimmed text. A 30-character
        // text gives its first 20, and a 5-character text stays whole.
        track.Name = "水印 · " + (saved.Kind == "文字" ? saved.Text.Trim()[..Math.Min(20, saved.Text.Trim().Length)] : "图片");
        track.Watermark = saved;
        track.AudioOnly = false;
        track.Visible = true;
        // Replaces any earlier clips with one clip built from Start and the span End - Start. For
        // example, Start 2 and End 7.5 give 5.5.
        track.Clips =
        [
            new CompositionClip(Guid.NewGuid(), file, info, saved.Start, 0, saved.End - saved.Start)
        ];
        // Only a new track is inserted, at index 0; an updated track keeps its position.
        if (old is null) project.Tracks.Insert(0, track);
        project.Validate();
        return StudioStorage.Document(project, document.AspectRatio, document.Cursor, document.Library);
    }
    /// <summary>
    /// Only a track that matches id and carries a watermark can be removed, and a locked one throws
    /// before the project changes.
    /// </summary>
    internal static CompositionDocument Remove(CompositionDocument document, Guid id)
    {
        var project = document.Project.Clone();
        var track = project.Tracks.FirstOrDefault(t => t.Id == id && t.Watermark is not null) ?? throw new ArgumentException("请选择已有水印。");
        if (track.Locked) throw new IOException("水印轨道已锁定，请先解锁。");
        project.Tracks.Remove(track);
        project.Validate();
        return StudioStorage.Document(project, document.AspectRatio, document.Cursor, document.Library);
    }
}
/// <summary>
/// Every control change calls Refresh, which rebuilds the options and redraws the preview. Picking
/// a saved entry reloads every control from that track's watermark.
/// </summary>
sealed class WatermarkDialog : UtilityDialog
{
    internal WatermarkDialog(CompositionDocument document, string? folder = null) : base("添加或修改水印", "添加文字或图片水印，调整大小、不透明度、位置和显示时间。先看预览再应用；水印放在单独的轨道上，之后可修改或删除，原素材保持不变。", "watermark", document, folder)
    {
        Body.Children.Add(Form());
        Command("应用水印", ApplyAsync, true);
    }
    static readonly Brush Muted = DubbingDialog.Paint("#A7A7A7");
    static void Label(Panel panel, string text) => panel.Children.Add(UiSpacing.Copy(text, 12, Muted, new Thickness(0, 8, 0, 0)));
    static void Add(Panel panel, UIElement input) => panel.Children.Add(input);
    static void Add(Panel panel, string label, UIElement input) { Label(panel, label); panel.Children.Add(input); }
    static readonly string[] Colors = ["#FFFFFF", "#111827", "#A6B4FF", "#FFD166"];
    /// <summary>
    /// saved lists a placeholder entry first, then each existing watermark track.
    /// </summary>
    readonly ComboBox saved = new() { Width = 250 }, kind = new() { Width = 220 }, color = new() { Width = 160 };
    readonly TextBox text = new() { MinHeight = 80, AcceptsReturn = true }, image = new() { Width = 310, IsReadOnly = true };
    /// <summary>
    /// Size runs 10–45 with default 25, opacity 20–100 with default 90, and both positions 0–100
    /// with default 50 (centered). Snapping keeps each value a whole number.
    /// </summary>
    readonly Slider size = SliderFor(10, 45, 25), opacity = SliderFor(20, 100, 90), x = SliderFor(0, 100, 50), y = SliderFor(0, 100, 50);
    readonly TextBox start = new() { Width = 130 }, end = new() { Width = 130 };
    readonly Image preview = new() { Width = 560, Height = 315, Stretch = System.Windows.Media.Stretch.Uniform };
    readonly TextBlock area = new() { Foreground = Muted, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// While true, Refresh returns early, so the many change events fired by Load do not each
    /// redraw the preview.
    /// </summary>
    bool loading;
    /// <summary>
    /// The Id passed to ApplyAsync and Remove as the track to update or delete.
    /// </summary>
    Guid selected;
    static Slider SliderFor(double min, double max, double value) => new() { Minimum = min, Maximum = max, Value = value, TickFrequency = 1, IsSnapToTickEnabled = true, MinWidth = 160, Margin = new(0, 10, 0, 10) };
    /// <summary>
    /// Color falls back to the first palette entry when nothing is selected. Unreadable times throw
    /// from Parse, and Refresh shows that as the message.
    /// </summary>
    WatermarkOptions Read() => new()
    {
        TrackId = selected,
        Kind = (string)kind.SelectedItem,
        Text = text.Text,
        Image = image.Text,
        Color = Colors[Math.Max(0, color.SelectedIndex)],
        Width = size.Value,
        Opacity = opacity.Value,
        X = x.Value,
        Y = y.Value,
        Start = Parse(start.Text),
        End = Parse(end.Text)
    };
    /// <summary>
    /// The invariant culture means the decimal separator is always '.', whatever the system locale.
    /// </summary>
    static double Parse(string value) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : throw new ArgumentException("显示时间请填写秒数，例如1.5。");
    void Load(WatermarkOptions options)
    {
        loading = true;
        kind.SelectedItem = options.Kind;
        text.Text = options.Text;
        image.Text = options.Image;
        // A color not in the palette maps to index 0 instead of leaving the box empty.
        color.SelectedIndex = Math.Max(0, Array.IndexOf(Colors, options.Color));
        size.Value = options.Width;
        opacity.Value = options.Opacity;
        x.Value = options.X;
        y.Value = options.Y;
        // "0.###" keeps up to three decimals: 1.5 shows as "1.5" and 2 as "2".
        start.Text = options.Start.ToString("0.###", CultureInfo.InvariantCulture);
        end.Text = options.End.ToString("0.###", CultureInfo.InvariantCulture);
        loading = false;
        Refresh();
    }
    void Refresh()
    {
        if (loading) return;
        // Index 0 is text and index 1 is image; each kind enables only its own inputs.
        text.IsEnabled = color.IsEnabled = kind.SelectedIndex == 0;
        image.IsEnabled = kind.SelectedIndex == 1;
        try
        {
            var options = Read();
            // The preview uses the 360 plan; the applied overlay uses 1080.
            var plan = CreationPipeline.PreviewPlan(Document.Project, Document.AspectRatio, 360);
            preview.Source = WatermarkProduction.Draw(options, plan.Width, plan.Height, out var value);
            // Coverage above 5% adds a warning. The 3.7% example would show the reminder to check
            // the frame instead.
            area.Text = $"水印大小约占画面 {value:P1} · 不透明度 {options.Opacity:0}%" + (value > .05 ? "。当前超过5%，如按短剧方案制作，请缩小水印。" : "。请在应用后观看画面，确认没有遮挡重要内容。");
            Message.Text = "";
        }
        catch (Exception error) { preview.Source = null; area.Text = "填写完整后显示预览。"; Message.Text = StudioUserText.Reason(error); }
    }
    FrameworkElement Form()
    {
        var panel = new StackPanel();
        saved.Items.Add(new CompositionTrack { Name = "新建水印" });
        foreach (var track in Document.Project.Tracks.Where(t => t.Watermark is not null)) saved.Items.Add(track);
        saved.DisplayMemberPath = "Name";
        kind.ItemsSource = new[] { "文字", "图片" };
        color.ItemsSource = Colors;
        Add(panel, "保存的水印", saved);
        var remove = new Button { Content = "删除水印", MinWidth = 110, Margin = new Thickness(0, 4, 8, 4) };
        // Remove throws for the placeholder entry, because no project track has a watermark with
        // that Id; the error becomes the message.
        remove.Click += (_, _) =>
        {
            try
            {
                RequireIdle();
                Result = WatermarkProduction.Remove(Document, selected);
                DialogResult = true;
            }
            catch (Exception error) { Message.Text = StudioUserText.Reason(error); }
        };
        panel.Children.Add(remove);
        Add(panel, "类型", kind);
        Add(panel, "文字", text);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var choose = new Button { Content = "选择图片", MinWidth = 110, Margin = new Thickness(0, 4, 8, 4) };
        choose.Click += (_, _) =>
        {
            try
            {
                var dialog = new OpenFileDialog { Filter = "水印图片|*.png;*.jpg;*.jpeg;*.webp;*.bmp" };
                if (dialog.ShowDialog(DialogOwner) == true)
                {
                    // The file is validated before it is accepted, and choosing one switches the
                    // kind to image.
                    WatermarkProduction.ReadImage(dialog.FileName);
                    image.Text = dialog.FileName;
                    kind.SelectedIndex = 1;
                    Refresh();
                }
            }
            catch (Exception error) { Message.Text = StudioUserText.Reason(error); }
        };
        row.Children.Add(image); row.Children.Add(choose); Add(panel, "图片", row);
        Add(panel, "文字颜色", color);
        Label(panel, "大小"); Add(panel, size);
        Label(panel, "不透明度"); Add(panel, opacity);
        Label(panel, "横向位置"); Add(panel, x);
        Label(panel, "纵向位置"); Add(panel, y);
        row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The default end is at least 0.04 s, so a zero-length project still gets a non-empty
        // span.
        start.Text = "0"; end.Text = Math.Max(.04, Document.Project.Duration).ToString("0.###", CultureInfo.InvariantCulture);
        row.Children.Add(new TextBlock { Text = "出现 ", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0,0,4,0) }); row.Children.Add(start);
        row.Children.Add(new TextBlock { Text = "  到 ", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(4,0,4,0) }); row.Children.Add(end);
        row.Children.Add(new TextBlock { Text = " 秒", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(4,0,0,0) });
        Add(panel, "显示时间", row);
        panel.Children.Add(preview); panel.Children.Add(area);
        foreach (var value in new[] { text }) value.TextChanged += (_, _) => Refresh();
        foreach (var value in new[] { start, end }) value.TextChanged += (_, _) => Refresh();
        foreach (var value in new Selector[] { kind, color }) value.SelectionChanged += (_, _) => Refresh();
        // The stored options are cloned, so dialog edits do not change the saved track until the
        // user applies them.
        saved.SelectionChanged += (_, _) => { selected = (saved.SelectedItem as CompositionTrack)?.Id ?? Guid.Empty; Load((saved.SelectedItem as CompositionTrack)?.Watermark?.Clone() ?? new WatermarkOptions { End = Document.Project.Duration }); };
        foreach (var slider in new[] { size, opacity, x, y }) slider.ValueChanged += (_, _) => Refresh();
        var corners = new[]
        {
            ("左上", 0.0, 0.0), ("右上", 100.0, 0.0), ("中心", 50.0, 50.0),
            ("左下", 0.0, 100.0), ("右下", 100.0, 100.0)
        };
        var positions = new WrapPanel { Margin = new Thickness(0, 4, 0, 4), MaxWidth = 560 };
        foreach (var corner in corners)
        {
            var button = new Button { Content = corner.Item1, MinWidth = 70, Margin = new Thickness(0, 0, 8, 6) };
            // Each button only sets the sliders; their ValueChanged handlers do the redraw.
            button.Click += (_, _) => { x.Value = corner.Item2; y.Value = corner.Item3; };
            positions.Children.Add(button);
        }
        Add(panel, "常用位置", positions);
        // If the initial load throws, Refresh still runs, so the error reaches the message line.
        try { Load((saved.SelectedItem as CompositionTrack)?.Watermark?.Clone() ?? new WatermarkOptions { End = Math.Max(.04, Document.Project.Duration) }); }
        catch { Refresh(); }
        return panel;
    }
    /// <summary>
    /// Options are read once, before Begin, so later edits to the controls do not affect the
    /// running apply.
    /// </summary>
    Task ApplyAsync()
    {
        var value = Read();
        Begin(value, async token => Result = await WatermarkProduction.ApplyAsync(Document, value, selected, Folder, token));
        return Task.CompletedTask;
    }
}
/// <summary>
/// JSON mapping of the removal service's configuration. Multiplier stays a string as received.
/// </summary>
sealed class WatermarkConfig
{
    [JsonPropertyName("ready")] public bool Ready { get; set; }
    [JsonPropertyName("no_trial")] public bool NoTrial { get; set; }
    [JsonPropertyName("multiplier")] public string Multiplier { get; set; } = "";
    [JsonPropertyName("max_bytes")] public long MaxBytes { get; set; }
    [JsonPropertyName("max_duration_ms")] public long MaxDurationMs { get; set; }
}
/// <summary>
/// Carries the HTTP status and any job id, so callers can recover a job that the server reports
/// despite an error.
/// </summary>
sealed class WatermarkRequestException(string message, int statusCode, string jobId) : IOException(message)
{
    internal int StatusCode => statusCode;
    internal string JobId => jobId;
}

/// <summary>
/// Money fields are whole fen held in long.
/// </summary>
sealed class WatermarkWallet
{
    [JsonPropertyName("balance_fen")] public long BalanceFen { get; set; }
    [JsonPropertyName("reserved_fen")] public long ReservedFen { get; set; }
    [JsonPropertyName("available_fen")] public long AvailableFen { get; set; }
    [JsonPropertyName("recharge_url")] public string RechargeUrl { get; set; } = "";
}
sealed class WatermarkInput
{
    [JsonPropertyName("input_id")] public string Id { get; set; } = "";
    [JsonPropertyName("duration_ms")] public long DurationMs { get; set; }
    [JsonPropertyName("width")] public int Width { get; set; }
    [JsonPropertyName("height")] public int Height { get; set; }
    [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }
}
sealed class WatermarkRect
{
    [JsonPropertyName("x1")] public int X1 { get; set; }
    [JsonPropertyName("y1")] public int Y1 { get; set; }
    [JsonPropertyName("x2")] public int X2 { get; set; }
    [JsonPropertyName("y2")] public int Y2 { get; set; }
}
sealed class WatermarkQuote
{
    [JsonPropertyName("quote_id")] public string Id { get; set; } = "";
    [JsonPropertyName("max_charge_fen")] public long MaximumFen { get; set; }
    [JsonPropertyName("estimated_charge_fen")] public long EstimatedFen { get; set; }
    [JsonPropertyName("cost_fen")] public long CostFen { get; set; }
    [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }
}
sealed class WatermarkJob
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("state")] public string State { get; set; } = "";
    [JsonPropertyName("progress")] public double? Progress { get; set; }
    [JsonPropertyName("queue_position")] public int? QueuePosition { get; set; }
    [JsonPropertyName("idempotency_key")] public string IdempotencyKey { get; set; } = "";
    [JsonPropertyName("input_sha256")] public string InputHash { get; set; } = "";
    [JsonPropertyName("reserved_fen")] public long ReservedFen { get; set; }
    [JsonPropertyName("charge_fen")] public long? ChargeFen { get; set; }
    [JsonPropertyName("actual_credits")] public decimal? Credits { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("can_cancel")] public bool CanCancel { get; set; }
    [JsonPropertyName("result_available")] public bool ResultAvailable { get; set; }
    [JsonPropertyName("created_at")] public long CreatedAt { get; set; }
    [JsonPropertyName("input_duration_ms")] public long InputDurationMs { get; set; }
    [JsonPropertyName("input_width")] public int InputWidth { get; set; }
    [JsonPropertyName("input_height")] public int InputHeight { get; set; }
    /// <summary>
    /// These three states end a job; any other state may still change.
    /// </summary>
    internal bool Terminal => State is "succeeded" or "failed" or "cancelled";
    public string Display => StateText(State) + " · " + Id;
    /// <summary>
    /// An unknown state falls back to a generic querying message instead of throwing.
    /// </summary>
    internal static string StateText(string state) => state switch
    {
        "reserved" => "已预留费用",
        "submitting" => "正在提交",
        "submission_unknown" => "提交待核对，请勿重复提交",
        "queued" => "等待处理",
        "processing" => "正在去除水印",
        "settling" => "正在核对实际费用",
        "awaiting_balance" => "待充值结算",
        "succeeded" => "处理完成",
        "failed" => "处理失败",
        "cancelled" => "已取消",
        _ => "正在查询状态"
    };
}
/// <summary>
/// Each method calls AccountClient once and deserializes the returned JSON into the matching type.
/// </summary>
sealed class WatermarkRemovalApi : IWatermarkRemovalApi
{
    public string Username => AccountClient.User?.Username ?? "";
    /// <summary>
    /// A null deserialization becomes an IOException, so callers never receive null.
    /// </summary>
    static T Read<T>(JsonElement json) => JsonSerializer.Deserialize<T>(json) ?? throw new IOException("去水印服务返回了不完整的信息。");
    public async Task<WatermarkConfig> ConfigAsync(CancellationToken token) => Read<WatermarkConfig>(await AccountClient.WatermarkCallAsync("config", null, token));
    public async Task<WatermarkWallet> WalletAsync(CancellationToken token) => Read<WatermarkWallet>(await AccountClient.WatermarkCallAsync("wallet", null, token));
    public async Task<WatermarkInput> UploadAsync(string path, long maximum, CancellationToken token) => Read<WatermarkInput>(await AccountClient.WatermarkUploadAsync(path, maximum, token));
    public async Task<WatermarkQuote> QuoteAsync(string input, string model, string method, WatermarkRect rect, CancellationToken token) =>
        Read<WatermarkQuote>(await AccountClient.WatermarkCallAsync("quotes", new { input, model, method, rect }, token));
    public async Task<WatermarkJob> CreateAsync(string quote, string key, CancellationToken token)
    {
        // If creation fails but the error names a job, that job is fetched and returned instead of
        // the error.
        try { return Read<WatermarkJob>(await AccountClient.WatermarkCallAsync("jobs", new { quote, key }, token)); }
        catch (WatermarkRequestException error) when (error.JobId.Length > 0) { return await JobAsync(error.JobId, token); }
    }
    public async Task<WatermarkJob> JobAsync(string id, CancellationToken token) => Read<WatermarkJob>(await AccountClient.WatermarkCallAsync($"jobs/{id}", null, token));
    /// <summary>
    /// The job list is read from the "items" property of the response.
    /// </summary>
    public async Task<IReadOnlyList<WatermarkJob>> JobsAsync(CancellationToken token) => Read<List<WatermarkJob>>((await AccountClient.WatermarkCallAsync("jobs", null, token)).GetProperty("items"));
    public async Task<WatermarkJob> CancelAsync(string id, CancellationToken token) => Read<WatermarkJob>(await AccountClient.WatermarkCallAsync($"jobs/{id}/cancel", new { }, token));
    public Task DownloadAsync(string id, string path, Action<long> progress, CancellationToken token) => AccountClient.WatermarkDownloadAsync(id, path, progress, token);
}
/// <summary>
/// Holds the state of one removal run: source file and hash, uploaded input, quote, job, chosen
/// model and method, region box, idempotency key, and output file and hash.
/// </summary>
sealed class WatermarkRemovalOptions
{
    public string Username { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public string SourceHash { get; set; } = "";
    public VideoInfo? SourceInfo { get; set; }
    public string OriginalSourcePath { get; set; } = "";
    public string OriginalSourceHash { get; set; } = "";
    public WatermarkInput? Input { get; set; }
    public WatermarkQuote? Quote { get; set; }
    public WatermarkJob? Job { get; set; }
    public string Model { get; set; } = "video_removal_std";
    public string Method { get; set; } = "all_area";
    public double[] Box { get; set; } = [.05, .05, .9, .9];
    public string IdempotencyKey { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public string OutputHash { get; set; } = "";
}
