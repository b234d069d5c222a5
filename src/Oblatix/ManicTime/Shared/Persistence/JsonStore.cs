using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.ManicTime.Shared.Persistence;

/// <summary>
/// A document kept in &lt;DataFolder&gt;/&lt;name&gt;.json, a new one when the file is missing. Every
/// change loads the file, changes the document and writes it back, under one lock per file.
/// </summary>
public class JsonFile<TDocument> where TDocument : new()
{
    private static readonly ConcurrentDictionary<string, object> Locks = new(StringComparer.OrdinalIgnoreCase);

    private static readonly JsonSerializerSettings SerializerSettings = new()
    {
        Formatting = Formatting.Indented,
        Converters = { new StringEnumConverter() },
    };

    private readonly string _path;

    public JsonFile(IConfiguration configuration, string name)
    {
        _path = Path.Combine(configuration["DataFolder"] ?? "Data", name + ".json");
    }

    private object Lock => Locks.GetOrAdd(_path, _ => new object());

    public TDocument Read()
    {
        lock (Lock)
        {
            return Load();
        }
    }

    public TResult Update<TResult>(Func<TDocument, TResult> change)
    {
        lock (Lock)
        {
            var document = Load();
            var result = change(document);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonConvert.SerializeObject(document, SerializerSettings));
            return result;
        }
    }

    public void Update(Action<TDocument> change) => Update(document =>
    {
        change(document);
        return true;
    });

    private TDocument Load() =>
        File.Exists(_path)
            ? JsonConvert.DeserializeObject<TDocument>(File.ReadAllText(_path), SerializerSettings) ?? new TDocument()
            : new TDocument();
}

/// <summary>
/// A list of records kept in &lt;DataFolder&gt;/&lt;name&gt;.json.
/// </summary>
public class JsonStore<T> : JsonFile<List<T>>
{
    public JsonStore(IConfiguration configuration, string name)
        : base(configuration, name)
    {
    }
}
