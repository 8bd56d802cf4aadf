/*
 * Holds the dubbing settings for a project: synthesis model, voice, speed, pause, language and
 * mixing switches. Validate checks them against fixed ranges and the TornerexCatalog entries, and
 * DubbingProject.Validate calls it.
 */
namespace VideoWorkbench;
using System.Text.Json.Serialization;

public sealed class DubbingOptions
{
   public bool RequireRewrite { get; set; } = true;
   public bool QuickMode { get; set; } = true;
   public string Model { get; set; } = "speech-2.8-hd";
   public DubbingVoice Voice { get; set; } = new("male-qn-qingse","清澈男声");
   public double Speed { get; set; } = 1.15;
   public double Pause { get; set; } = .3;
   /// <summary>
   /// With a null Language the property is left out of the JSON entirely rather than written as
   /// null.
   /// </summary>
   [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
   public string Language { get; set; } = null;
   public bool Denoise { get; set; } = true;
   public bool Reverb { get; set; } = true;
   public string Bgm { get; set; } = "";
   public bool BuiltInBgm { get; set; } = false;
   public bool BuiltInEffect { get; set; } = false;
   public bool PreserveBackground { get; set; } = true;
   public double BgmBelowDb { get; set; } = 17;
   public string Effect { get; set; } = "";

   public void Validate()
   {
            // Only null, "English" or "Chinese" pass.
            if (Language is not null and not "English" and not "Chinese") throw new ArgumentException("配音语言无效。");
            // The model must resolve in TornerexCatalog to a "speech" entry. Speed must be finite
            // and within 0.5–2 inclusive, and Pause must be exactly 0.3 or 0.7. BgmBelowDb must be
            // finite and within 15–20. The voice Id must be non-blank and at most 256 characters.
            if (TornerexCatalog.Resolve(Model)?.Purpose != "speech" || Voice is null || string.IsNullOrWhiteSpace(Voice.Id) || Voice.Id.Length > 256 || !double.IsFinite(Speed) || Speed is < .5 or > 2 || Pause is not .3 and not .7 || !double.IsFinite(BgmBelowDb) || BgmBelowDb is < 15 or > 20) throw new ArgumentException("配音模型、声音、语速或混音参数无效。");
            // A non-official voice must also appear in TornerexCatalog.Voices.
            if (!Voice.Official && !TornerexCatalog.Voices.Any(v=>v.Item1==Voice.Id)) throw new ArgumentException("克隆声音需通过 MiniMax 官方合成。");
   }
}
