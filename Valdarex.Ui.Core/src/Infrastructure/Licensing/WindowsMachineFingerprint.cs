/*
 * Builds a machine fingerprint from four hardware and OS identifiers, each falling back to
 * "unknown" when it cannot be read, and hashes them together. FuzzyMatch lets a stored fingerprint
 * survive a limited number of changed components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valdarex.Licensing;
using Valdarex.Licensing.Abstractions;
using Valdarex.Licensing.Models;
using Microsoft.Win32;

namespace Valdarex.Ui.Core.Infrastructure.Licensing;

public class WindowsMachineFingerprint : IMachineFingerprint
{
    public FingerprintResult Generate()
    {
        var components = new Dictionary<string, string>
        {
            ["motherboard"] = QueryWmi("Win32_BaseBoard", "SerialNumber"),
            ["cpu"] = QueryWmi("Win32_Processor", "ProcessorId"),
            ["machine_guid"] = ReadMachineGuid(),
            ["disk"] = QueryWmi("Win32_DiskDrive", "SerialNumber")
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
        // An empty stored set never matches, whatever the current one holds.
        if (stored.Count == 0) return false;

        // Counts each key present on either side that is missing from the other or differs
        // ignoring case; four shared keys with only the disk serial changed give 1, which passes
        // the default limit.
        var differences = stored.Keys.Union(current.Keys)
            .Count(key => !stored.TryGetValue(key, out var storedValue) ||
                          !current.TryGetValue(key, out var currentValue) ||
                          !string.Equals(storedValue, currentValue, StringComparison.OrdinalIgnoreCase));

        return differences <= maxDifferences;
    }

    private static string QueryWmi(string wmiClass, string property)
    {
        if (!OperatingSystem.IsWindows()) return "unknown";
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                $"SELECT {property} FROM {wmiClass}");
            // The first non-blank value wins, so with several disks or boards only the first one
            // reporting a serial counts.
            foreach (System.Management.ManagementBaseObject obj in searcher.Get())
            {
                var value = obj[property]?.ToString();
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
        }
        catch { }
        // Reached when no row has a value or the query throws.
        return "unknown";
    }

    private static string ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return "unknown";
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? "unknown";
        }
        catch { return "unknown"; }
    }
}
