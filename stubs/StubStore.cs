// Stands in for the backend's database: every record the sign-in and functions stand-ins keep
// lives in one JSON file per kind (accounts.json, devices.json, feedback.json, ...) in the store folder.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AFOQTTBASPrep.Stubs;

public sealed class StubStore
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    private readonly object _gate = new();
    private readonly Dictionary<string, JsonObject> _files = new(StringComparer.Ordinal);

    public StubStore(string folder)
    {
        Folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(Folder);
    }

    public string Folder { get; }

    /// <summary>Reads or changes one file's root object under the store lock; the file is written back afterwards.</summary>
    public T Update<T>(string name, Func<JsonObject, T> change)
    {
        lock (_gate)
        {
            var root = Load(name);
            var result = change(root);
            File.WriteAllText(PathOf(name), root.ToJsonString(WriteOptions));
            return result;
        }
    }

    public T Read<T>(string name, Func<JsonObject, T> read)
    {
        lock (_gate)
        {
            return read(Load(name));
        }
    }

    /// <summary>The object stored under key in the file, created empty when missing.</summary>
    public static JsonObject Child(JsonObject parent, string key)
    {
        if (parent[key] is JsonObject existing) return existing;
        var created = new JsonObject();
        parent[key] = created;
        return created;
    }

    public static JsonArray List(JsonObject parent, string key)
    {
        if (parent[key] is JsonArray existing) return existing;
        var created = new JsonArray();
        parent[key] = created;
        return created;
    }

    private JsonObject Load(string name)
    {
        if (_files.TryGetValue(name, out var cached)) return cached;
        var path = PathOf(name);
        var root = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
        root ??= new JsonObject();
        _files[name] = root;
        return root;
    }

    private string PathOf(string name) => Path.Combine(Folder, name + ".json");
}
