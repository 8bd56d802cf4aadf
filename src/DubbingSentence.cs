/*
 * Represents one dubbing sentence with its audio files, fingerprint, timing and voice override,
 * and raises PropertyChanged so bound views refresh. Status is derived from State and whether Text
 * has drifted from GeneratedText.
 */
namespace VideoWorkbench;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

public sealed class DubbingSentence : INotifyPropertyChanged
{
   public Guid Id { get; set; } = Guid.NewGuid();
   public string Fingerprint { get; set; } = "";
   public string RawFile { get; set; } = "";
   public string AudioFile { get; set; } = "";
   public string Recording { get; set; } = "";
   public string RecordingStamp { get; set; } = "";
   public string GeneratedText { get; set; } = "";
   public string Speaker { get; set; } = "";
   public event PropertyChangedEventHandler PropertyChanged;
   /// <summary>
   /// Only a real change notifies, and it also notifies Status, which depends on Text.
   /// </summary>
   public string Text { get => text; set { if (text != value) { text = value; Changed(nameof(Text)); Changed(nameof(Status)); } } }
   /// <summary>
   /// State always notifies, even when the value is unchanged.
   /// </summary>
   public string State { get => state; set { state = value; Changed(nameof(State)); Changed(nameof(Status)); } }
   public double Duration { get; set; } = 0;
   public double At { get; set; } = 0;
   public int Revision { get; set; } = 0;
   /// <summary>
   /// Audio generated for older text shows a modified-text status instead of "已生成".
   /// </summary>
   [JsonIgnore] public string Status => State == "已生成" && GeneratedText != Text ? "文字已修改" : State;
   public DubbingVoice VoiceOverride { get; set; } = null;
   internal void Changed([System.Runtime.CompilerServices.CallerMemberName] string property = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
   string text = "", state = "未生成";
}
/// <summary>
/// Duration is End minus At, which is negative if End precedes At; project validation rejects such
/// quotes.
/// </summary>
public sealed record DubbingQuote(double At, double End)
{ public double Duration => End - At; }
