/*
 * Saves and reads the device's cash register id as a one-property JSON file in the instance
 * directory, reading the file anew on every access.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.POS.Abstractions;

namespace Valdarex.Ui.Core.Infrastructure.Services;

/// <summary>
/// Persists this device's chosen cash register in a JSON file inside the
/// instance folder.
/// </summary>
public class FileDeviceRegisterStore : IDeviceRegisterStore
{
    private static string FilePath => Path.Combine(Instances.InstanceLocation.Directory, "device-register.json");

    public Guid? RegisterId
    {
        get
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                var node = JsonNode.Parse(File.ReadAllText(FilePath));
                // A missing file, bad JSON, a JSON null or a non-GUID string all come back as
                // null.
                return Guid.TryParse(node?["cash_register_id"]?.GetValue<string>(), out var id) ? id : null;
            }
            catch { return null; }
        }
    }

    public void Save(Guid? registerId)
    {
        Directory.CreateDirectory(Instances.InstanceLocation.Directory);
        // Saving null writes a JSON null, which reads back as no register.
        var node = new JsonObject { ["cash_register_id"] = registerId?.ToString() };
        File.WriteAllText(FilePath, node.ToJsonString());
    }
}
