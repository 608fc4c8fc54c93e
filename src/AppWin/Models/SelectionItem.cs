/*
 * One choice of a list or check list. IsSelected raises change notifications so ticks show.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AppWin.Models;

public partial class SelectionItem<T> : ObservableObject
{
    public SelectionItem(T id, string label, bool isSelected = false)
    {
        Id = id;
        Label = label;
        this.isSelected = isSelected;
    }

    public T Id { get; }
    public string Label { get; }

    [ObservableProperty]
    private bool isSelected;
}
