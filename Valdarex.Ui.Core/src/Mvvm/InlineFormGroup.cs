/*
 * The inline forms of one dialog, of which only one is open at a time: opening one closes the rest.
 */
namespace Valdarex.Ui.Core.Mvvm;

/// <summary>A set of <see cref="InlineFormViewModel"/>s that open one at a time.</summary>
public sealed class InlineFormGroup
{
    private readonly List<InlineFormViewModel> _forms = [];

    /// <summary>Creates a form in the group.</summary>
    public InlineFormViewModel Add(Func<InlineFormViewModel, Task> submit)
    {
        var form = new InlineFormViewModel(submit);
        form.Opened += opened =>
        {
            foreach (var other in _forms)
                if (!ReferenceEquals(other, opened) && other.IsOpen) other.Close();
        };
        _forms.Add(form);
        return form;
    }
}
