using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Tests.Screens;

/// <summary>
/// What the tests' dialog services share: the test fills the next form of a type as its user would,
/// the form is shown once, and a form nobody fills is cancelled.
/// </summary>
public abstract class FormsProxy : DispatchProxy
{
    private readonly Dictionary<Type, Func<object, Task>> _fills = [];

    protected IServiceProvider Services { get; set; } = null!;

    /// <summary>What the user does on the next form of type <typeparamref name="T"/>.</summary>
    public void Fill<T>(Func<T, Task> fill) => _fills[typeof(T)] = vm => fill((T)vm);

    public void Fill<T>(Action<T> fill) => Fill<T>(vm => { fill(vm); return Task.CompletedTask; });

    protected bool Fills(object vm) => _fills.ContainsKey(vm.GetType());

    /// <summary>The form shown and filled (or what the user handles on it, such as a camera); true when it closed committed.</summary>
    protected async Task<bool> ShowAsync(IDialogViewModel vm, object? handled = null)
    {
        handled ??= vm;
        if (!_fills.Remove(handled.GetType(), out var fill)) return false;
        bool? committed = null;
        vm.RequestClose += ok => committed = ok;
        await fill(handled);
        return committed == true;
    }

    protected T Get<T>() where T : notnull => Services.GetRequiredService<T>();
}
