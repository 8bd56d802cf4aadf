namespace VideoWorkbench;

/// <summary>
/// Measurements of one shot's three-frame sheet: luma, exposure range, motion and detail on 0..1,
/// warmth on -1..1, and the sheet's path and SHA-256.
/// </summary>
internal sealed class V5PictureSample
{
    public Guid ShotId { get; set; }
    public double Luma { get; set; }
    public double Warmth { get; set; }
    public double ExposureRange { get; set; }
    public double Motion { get; set; }
    public double Detail { get; set; }
    public string Image { get; set; } = "";
    public string Hash { get; set; } = "";
}
