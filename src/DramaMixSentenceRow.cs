/*
 * Wraps one extracted sentence as a bindable list row. Text edits raise change notices, and
 * selection goes through a callback that can refuse it. UsedBy asks a second callback each time it
 * is read, so the owner calls RefreshUsage when usage changes elsewhere.
 */
using System.ComponentModel;
using System.Text.Json;

namespace VideoWorkbench;

sealed class DramaMixSentenceRow : INotifyPropertyChanged
{
    readonly Func<Guid, bool, bool> select;
    readonly Func<Guid, IReadOnlyList<string>> usage;
    bool selected;
    string text;
    internal ContentExtractSentence Sentence { get; }

    internal DramaMixSentenceRow(ContentExtractSentence sentence, bool selected, Func<Guid, bool, bool> select,
        Func<Guid, IReadOnlyList<string>> usage)
    {
        Sentence = sentence;
        this.selected = selected;
        this.select = select;
        this.usage = usage;
        text = sentence.EditedText;
    }

    public Guid Id => Sentence.Id;
    public double Start => Sentence.Start;
    public double End => Sentence.End;
    public string OriginalText => Sentence.OriginalText;
    public string EditedText { get => text; set { if (text != value) { text = value; Changed(); } } }

    public bool Selected
    {
        get => selected;
        set
        {
            if (selected == value) return;
            // When select returns false, the old value is kept, but the notice is still raised so
            // that a bound checkbox reverts to it.
            if (select(Id, value)) selected = value;
            Changed();
        }
    }

    public string UsedBy
    {
        get
        {
            var names = usage(Id);
            // A null or empty list shows the not-yet-used placeholder text instead.
            return names is not null && names.Count > 0 ? string.Join("、", names) : "尚未选用";
        }
    }

    internal void RefreshUsage() => Changed(nameof(UsedBy));

    public event PropertyChangedEventHandler? PropertyChanged;
    void Changed([System.Runtime.CompilerServices.CallerMemberName] string? property = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
