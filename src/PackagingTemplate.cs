namespace VideoWorkbench;

/// <summary>
/// A saved packaging look: intro and outro cards, a title bar and a corner badge. ToString returns
/// Name so the template list shows it.
/// </summary>
public sealed class PackagingTemplate
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "我的包装";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string Ending { get; set; } = "感谢观看";
    public string Badge { get; set; } = "";
    public string Image { get; set; } = "";
    public string Theme { get; set; } = "teal";
    public double Seconds { get; set; } = 2;
    public bool Intro { get; set; } = true;
    public bool Outro { get; set; } = true;
    public bool TitleBar { get; set; } = true;

    public override string ToString() => Name;

    public void Validate()
    {
        // Lengths follow the dialog's fields; text is drawn on one card, so line breaks are refused.
        string?[] texts = [Name, Title, Subtitle, Ending, Badge];
        if (Id == Guid.Empty || string.IsNullOrWhiteSpace(Name) || Name.Length > 40 || Title is null || Title.Length > 60 || Subtitle is null || Subtitle.Length > 100 || Ending is null || Ending.Length > 60 || Badge is null || Badge.Length > 16 || texts.Any(t => t!.Contains('\n') || t.Contains('\r')))
            throw new ArgumentException("请填写1至40字的模板名称，并检查标题、副标题、片尾和角标的长度。");
        if (Theme is not ("teal" or "blue" or "gold") || Seconds is not (1 or 2 or 3 or 5))
            throw new ArgumentException("请选择列表中的配色和片头片尾时长。");
        // The picture itself is read where it is used (saving and drawing), which reports an
        // unreadable file.
        if (Image is null || Image.Length > 1024)
            throw new ArgumentException("背景图片路径无效，请重新选择。");
    }
}
