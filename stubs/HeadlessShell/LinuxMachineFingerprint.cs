/*
 * Stands in for core's WindowsMachineFingerprint (IMachineFingerprint), which reads WMI and the
 * registry and so answers "unknown" for every part on Linux: the same fingerprint from this
 * machine's own facts - its machine id (/etc/machine-id, the counterpart of MachineGuid), the
 * processor's model, the board's serial or id where the system lets this user read it, and the host
 * name. A part that cannot be read is "unknown", as there. The hash and the tolerant match are the
 * Windows ones.
 */
using Valdarex.Licensing;
using Valdarex.Licensing.Abstractions;
using Valdarex.Licensing.Models;

namespace Valdarex.HeadlessShell;

public sealed class LinuxMachineFingerprint : IMachineFingerprint
{
    public FingerprintResult Generate()
    {
        var components = new Dictionary<string, string>
        {
            ["motherboard"] = FirstLine("/sys/class/dmi/id/board_serial", "/sys/class/dmi/id/product_uuid"),
            ["cpu"] = CpuModel(),
            ["machine_guid"] = FirstLine("/etc/machine-id", "/var/lib/dbus/machine-id"),
            ["host"] = Environment.MachineName,
        };

        return new FingerprintResult
        {
            Hash = FingerprintHasher.CombineHash(components),
            Components = components
        };
    }

    public bool FuzzyMatch(
        IReadOnlyDictionary<string, string> stored,
        IReadOnlyDictionary<string, string> current,
        int maxDifferences = 1)
    {
        if (stored.Count == 0) return false;

        var differences = stored.Keys.Union(current.Keys)
            .Count(key => !stored.TryGetValue(key, out var storedValue) ||
                          !current.TryGetValue(key, out var currentValue) ||
                          !string.Equals(storedValue, currentValue, StringComparison.OrdinalIgnoreCase));

        return differences <= maxDifferences;
    }

    private static string FirstLine(params string[] paths)
    {
        foreach (var path in paths)
        {
            try
            {
                var value = File.ReadLines(path).FirstOrDefault()?.Trim();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return "unknown";
    }

    private static string CpuModel()
    {
        try
        {
            var line = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name", StringComparison.Ordinal));
            var value = line?[(line.IndexOf(':') + 1)..].Trim();
            return string.IsNullOrWhiteSpace(value) ? "unknown" : value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "unknown";
        }
    }
}
