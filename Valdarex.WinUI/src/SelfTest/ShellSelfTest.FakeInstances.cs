using Valdarex.Ui.Core.Infrastructure.Instances;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// The rest of the temp-folder instance service (its folders are in ShellSelfTest.FakesAndRigs): the
    /// instances live in memory, starting with the one named in the constructor as the current one,
    /// and follow the registry's rules (a name is needed and unique, ignoring case).
    /// </summary>
    private sealed partial class FakeInstances
    {
        private readonly List<InstanceInfo> _instances = new();

        public FakeInstances(string currentName) => _instances.Add(NewInstance(currentName));

        public InstanceInfo Current => _instances[0];

        public string WindowTitle(string appName) =>
            Valdarex.Ui.Core.Infrastructure.Instances.WindowTitle.For(appName, Current.Name);

        public IReadOnlyList<InstanceInfo> All() => _instances.ToList();

        public InstanceInfo Create(string name)
        {
            name = NameOrThrow(name, except: null);
            var instance = NewInstance(name);
            _instances.Add(instance);
            Changed?.Invoke(this, EventArgs.Empty);
            return instance;
        }

        public void RenameCurrent(string name)
        {
            _instances[0] = Current with { Name = NameOrThrow(name, Current.Id) };
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public bool NameIsTaken(string name, bool ignoreCurrent = false) =>
            IsTaken(name.Trim(), ignoreCurrent ? Current.Id : null);

        private bool IsTaken(string name, Guid? except) =>
            _instances.Any(i => i.Id != except && string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

        private string NameOrThrow(string name, Guid? except)
        {
            name = name?.Trim() ?? string.Empty;
            if (name.Length == 0) throw new ArgumentException("An instance needs a name.", nameof(name));
            if (IsTaken(name, except)) throw new InvalidOperationException($"There is already an instance named \"{name}\".");
            return name;
        }

        private static InstanceInfo NewInstance(string name)
        {
            var id = Guid.NewGuid();
            return new InstanceInfo(id, name, id.ToString("N"), DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
        }
    }
}
