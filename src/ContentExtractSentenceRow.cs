/*
 * Wraps a sentence as a bindable row, passing its timing and original text straight through while
 * holding the edited text and selection itself and announcing changes to either.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VideoWorkbench;

internal sealed class ContentExtractSentenceRow : INotifyPropertyChanged
{
    private readonly Func<Guid, bool, bool> select;
    private bool selected;
    private string text;

    internal ContentExtractSentence Sentence { get; }

    internal ContentExtractSentenceRow(ContentExtractSentence sentence, bool selected, Func<Guid, bool, bool> select)
    {
        Sentence = sentence;
        this.selected = selected;
        this.select = select;
        // Edits live in this field from here on, and the row never writes them back to Sentence.
        text = sentence.EditedText;
    }

    public Guid Id => Sentence.Id;
    public double Start => Sentence.Start;
    public double End => Sentence.End;
    public string OriginalText => Sentence.OriginalText;
    public string EditedText
    {
        get => text;
        set
        {
            if (text == value) return;
            text = value;
            Changed();
        }
    }
    public bool Selected
    {
        get => selected;
        set
        {
            if (selected == value) return;
            // The callback receives the row's Id and requested state and may refuse it; Changed
            // fires either way so a bound control re-reads the kept value.
            if (select(Id, value)) selected = value;
            Changed();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([CallerMemberName] string? property = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
