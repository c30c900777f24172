/*
 * Base for list entries whose only changing state is whether they are selected; tabs, filters
 * and option chips derive from it so bindings see IsSelected change.
 */
using CyteVel.ViewModels;

namespace CyteVel.Models;

public abstract class SelectableItem : ViewModelBase
{
    private bool isSelected;

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}
