/*
 * Checks the instance registry under a temporary root: creating, naming and renaming business
 * instances, each with its own folder, and the first instance Load produces when the root holds
 * none. Dispose deletes the root after each test, and a second registry on the same root reads
 * back what the first one wrote.
 */
using Valdarex.Ui.Core.Infrastructure.Instances;
using Xunit;

namespace Valdarex.Tests.UiCore;

/// <summary>How business instances are named in the registry the start reads.</summary>
public sealed class InstanceRegistryTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"valdarex-registry-{Guid.NewGuid():N}");

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void A_new_instance_gets_its_trimmed_name_and_its_own_folder_and_names_are_unique_whatever_the_case()
    {
        var registry = new InstanceRegistry(_root);

        // The name is trimmed before it is stored. Names are compared without regard to case, so
        // the upper-case copy throws and a blank name throws ArgumentException; NameIsTaken skips
        // the instance passed as except.
        var shop = registry.Create("  Tienda Centro ");

        Assert.Equal("Tienda Centro", shop.Name);
        Assert.True(Directory.Exists(registry.FolderPath(shop)));
        Assert.True(registry.NameIsTaken("tienda centro"));
        Assert.False(registry.NameIsTaken("Tienda Centro", except: shop.Id));
        Assert.Throws<InvalidOperationException>(() => registry.Create("TIENDA CENTRO"));
        Assert.Throws<ArgumentException>(() => registry.Create("   "));
        // A new registry on the same root reads the instances back from disk and finds two.
        Assert.Equal(2, new InstanceRegistry(_root).Load().Count);
    }

    [Fact]
    public void Renaming_keeps_the_folder_refuses_another_instance_name_and_allows_its_own()
    {
        var registry = new InstanceRegistry(_root);
        var first = registry.Create("Panadería");
        var second = registry.Create("Cafetería");

        // Renaming keeps the Folder value. An instance may take a case variant of its own name but
        // not of another instance's name, and an unknown id throws KeyNotFoundException.
        registry.Rename(first.Id, "Panadería Norte");
        registry.Rename(second.Id, "cafetería");

        Assert.Equal("Panadería Norte", registry.Find(first.Id)!.Name);
        Assert.Equal(first.Folder, registry.Find(first.Id)!.Folder);
        Assert.Equal("cafetería", registry.Find(second.Id)!.Name);
        Assert.Throws<InvalidOperationException>(() => registry.Rename(second.Id, "PANADERÍA NORTE"));
        Assert.Throws<KeyNotFoundException>(() => registry.Rename(Guid.NewGuid(), "Otra"));
    }

    [Fact]
    public void The_first_instance_is_unnamed_on_a_clean_folder_and_takes_the_old_data_s_business_name()
    {
        // On an empty root, Load yields a single instance with an empty name, shown as
        // DefaultDisplayName.
        var clean = new InstanceRegistry(Path.Combine(_root, "clean")).Load().Single();
        Assert.Equal(string.Empty, clean.Name);
        Assert.Equal(InstanceInfo.DefaultDisplayName, clean.DisplayName);

        var named = Path.Combine(_root, "named");
        Directory.CreateDirectory(named);
        File.WriteAllText(Path.Combine(named, "device.json"), "{}");
        // With a device.json at the root, Load trims the name the supplied reader returns, and the
        // file ends up inside the instance's folder and is gone from the root.
        var fromDb = new InstanceRegistry(named, _ => " Bodega Sol ").Load().Single();
        Assert.Equal("Bodega Sol", fromDb.Name);
        Assert.True(File.Exists(Path.Combine(named, fromDb.Folder, "device.json")));
        Assert.False(File.Exists(Path.Combine(named, "device.json")));

        var unreadable = Path.Combine(_root, "unreadable");
        Directory.CreateDirectory(Path.Combine(unreadable, "backups"));
        // If the name reader throws, Load still yields one instance, named FallbackName.
        var fallback = new InstanceRegistry(unreadable, _ => throw new IOException("locked")).Load().Single();
        Assert.Equal(InstanceRegistry.FallbackName, fallback.Name);
    }
}
