using System.Text.Json;

namespace LanreTia.Core;

/// <summary>
/// Keeps each session's state as sessions/{id}.json under the cache root and its local copy in
/// sessions/{id}/, so sessions survive a restart.
/// </summary>
public sealed class SessionStore
{
    private readonly string _dir;

    public SessionStore(string root)
    {
        _dir = Path.Combine(root, "sessions");
        Directory.CreateDirectory(_dir);
    }

    public string DirectoryOf(string id) => Path.Combine(_dir, id);

    public List<SessionState> Load()
    {
        var states = new List<SessionState>();
        foreach (var file in Directory.GetFiles(_dir, "*.json"))
        {
            try { if (JsonSerializer.Deserialize<SessionState>(File.ReadAllBytes(file)) is { } s) states.Add(s); }
            catch (Exception e) when (e is JsonException or IOException) { DeskLog.Line($"session load {Path.GetFileName(file)}: {e.Message}"); }
        }
        return states;
    }

    public void Save(SessionState state)
    {
        var file = Path.Combine(_dir, state.SessionId + ".json");
        File.WriteAllBytes(file + ".tmp", JsonSerializer.SerializeToUtf8Bytes(state));
        File.Move(file + ".tmp", file, overwrite: true);
    }

    /// <summary>Drops the state and the local copy.</summary>
    public void Remove(string id)
    {
        File.Delete(Path.Combine(_dir, id + ".json"));
        if (Directory.Exists(DirectoryOf(id))) Directory.Delete(DirectoryOf(id), recursive: true);
    }
}
