namespace LRUS;

using System.Text.Json;

// The progress file the voice-over service writes: {"current": 2300, "total": 5000, "label": "…", "complete": false}.
public sealed class AudioProgressSnapshot {
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public required long Current { get; init; }
    public required long Total { get; init; }
    public string Label { get => string.IsNullOrEmpty(field) ? "Загружаем реплики…" : field; init; }
    public bool Complete { get; init; }
    public int Percent => Complete ? 100 : Total > 0 ? (int)(Current * 100 / Total) : 0;

    // Malformed JSON and a missing number throw JsonException.
    public static AudioProgressSnapshot Parse(string json) {
        return JsonSerializer.Deserialize<AudioProgressSnapshot>(json, Options) ?? throw new JsonException("Пустой файл прогресса.");
    }
}
