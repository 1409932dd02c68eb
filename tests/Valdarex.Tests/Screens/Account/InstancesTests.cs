/*
 * Tests the business switcher. Creating a named business lists it beside the current one, and only
 * the current one is flagged. A name that differs only in case, or a blank name, is refused with a
 * localization key, and the current instance stays the same.
 */
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Views.Instances;
using Xunit;

namespace Valdarex.Tests.Screens.Account;

[Collection(AccountCollection.Name)]
public class InstancesTests
{
    [Fact]
    public async Task The_business_switcher_creates_a_named_business_beside_the_current_one_and_refuses_a_taken_or_empty_name()
    {
        using var world = await AccountWorld.StartAsync();
        var instances = world.Get<IInstanceService>();
        var current = instances.Current;
        var switcher = world.Get<BusinessSwitcherViewModel>();

        var name = $"Sucursal {Guid.NewGuid():N}"[..18];
        Assert.Null(switcher.Create(name, closeThisWindow: false));

        Assert.Contains(switcher.Businesses, b => b.Instance.Name == name && !b.IsCurrent);
        Assert.Contains(switcher.Businesses, b => b.Instance.Id == current.Id && b.IsCurrent);
        Assert.True(switcher.HasOthers);
        // Create returns null on success and an error key otherwise. The upper-cased copy is
        // refused as taken, so the name check ignores case.
        Assert.Equal("Str_Install_InstanceNameTaken", switcher.Create(name.ToUpperInvariant(), false));
        Assert.Equal("Str_Install_InstanceNameRequired", switcher.Create("  ", false));
        Assert.Equal(current.Id, instances.Current.Id);
    }
}
