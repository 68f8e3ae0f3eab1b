using System.Text.Json;
using System.Text.Json.Nodes;

namespace RemoteConnections.Core;

/// <summary>Settings that are written to and read from the shared settings, in a shared and a per-system part.</summary>
public interface ISyncedSettings
{
    (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> SharedSystem) Export();

    /// <summary>
    /// Takes the shared and per-system parts in the same order Export returns them.
    /// </summary>
    void Import(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system);
}
