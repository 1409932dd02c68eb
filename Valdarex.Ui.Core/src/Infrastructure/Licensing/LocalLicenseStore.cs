/*
 * Keeps the license JSON as one text file at a fixed path, written whole by Save, read back by
 * Load and removed by Clear.
 */
using System;
using System.IO;

namespace Valdarex.Ui.Core.Infrastructure.Licensing;

public class LocalLicenseStore
{
    private readonly string _path;

    public LocalLicenseStore() : this(Instances.InstanceLocation.LicensePath) { }

    public LocalLicenseStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    public void Save(string licenseJson)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, licenseJson);
    }

    /// <summary>
    /// A missing file yields null, which the license state treats as no license activated.
    /// </summary>
    public string? Load() => File.Exists(_path) ? File.ReadAllText(_path) : null;

    public void Clear()
    {
        if (File.Exists(_path))
            File.Delete(_path);
    }
}
