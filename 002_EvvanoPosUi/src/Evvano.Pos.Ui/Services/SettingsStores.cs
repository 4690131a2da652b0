/*
 * Persists settings as one indented JSON file per name and secrets as one raw-text ".secret" file
 * per key, all kept in the directory that the constructor creates.
 */
using System.Text.Json;

namespace Evvano.Pos.Ui.Services;

/// <summary>ملف JSON لكل إعداد — قابل للمراجعة وبدون اعتماد على مخزن المتصفح.
/// والأسرار (رمز الجهاز، الكاميرات) ملف لكل سر في نفس المجلد.</summary>
public class JsonSettingsStore : ISettingsStore, ISecretStore
{
    private readonly string _dir;
    public JsonSettingsStore(string dir)
    {
        _dir = dir;
        Directory.CreateDirectory(dir);
    }

    private string PathOf(string name) => Path.Combine(_dir, name + ".json");

    public T Load<T>(string name) where T : new()
    {
        try
        {
            // A missing file, a JSON null, or any read or parse error gives a new default T, so
            // callers never get an exception from loading.
            return File.Exists(PathOf(name))
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(PathOf(name)), Opts) ?? new T()
                : new T();
        }
        catch { return new T(); }
    }

    public void Save<T>(string name, T value)
    {
        // Writing to "name.json.tmp" and then moving it over the target keeps a half-written file
        // from replacing the previous one.
        var tmp = PathOf(name) + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Opts));
        File.Move(tmp, PathOf(name), overwrite: true);
    }

    private string SecretOf(string key) => Path.Combine(_dir, key + ".secret");

    public string? Get(string key) => File.Exists(SecretOf(key)) ? File.ReadAllText(SecretOf(key)) : null;

    /// <summary>
    /// Secrets are written directly, without the temporary-file step that Save uses.
    /// </summary>
    public void Set(string key, string value) => File.WriteAllText(SecretOf(key), value);

    public void Delete(string key) => File.Delete(SecretOf(key));

    /// <summary>
    /// Web defaults write camelCase property names and match property names without regard to case
    /// when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
