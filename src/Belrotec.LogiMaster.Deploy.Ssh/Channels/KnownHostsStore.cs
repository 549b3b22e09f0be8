using System.Text.Json;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Channels;

/// <summary>
/// Client-owned host-key pinning (Trust-on-First-Use): the known fingerprint of each host lives
/// in an app-local file. A host seen for the first time is trusted and remembered; a later
/// fingerprint mismatch fails closed.
/// </summary>
public class KnownHostsStore : ISingletonDependency
{
    private readonly LocalPaths _paths;
    private readonly object _lock = new();
    private Dictionary<string, string>? _entries;

    public KnownHostsStore(LocalPaths paths)
    {
        _paths = paths;
    }

    /// <summary>True when the fingerprint matches the pinned one, or the host was unknown (and is now
    /// remembered). False on a fingerprint mismatch, without modifying the pin.</summary>
    public virtual bool CheckAndRemember(string host, int port, string fingerprintSha256)
    {
        // Host and port form the key, so the same host on ports 22 and 2222 is pinned as two
        // separate entries.
        var key = $"{host}:{port}";
        lock (_lock)
        {
            // The dictionary is read from disk once and then cached, so later edits to the file by
            // another process are not seen.
            var entries = Load();
            if (entries.TryGetValue(key, out var pinned))
            {
                // Ordinal comparison: the fingerprint must match exactly, including letter case.
                return string.Equals(pinned, fingerprintSha256, StringComparison.Ordinal);
            }

            // The entry is added before saving, so if the write fails the pin still holds for the
            // rest of this process.
            entries[key] = fingerprintSha256;
            try
            {
                Save(entries);
            }
            catch (IOException)
            {
                // Unwritable pin store: the pin is kept in memory for this process only.
            }

            return true;
        }
    }

    /// <summary>Forgets the pinned fingerprint of a host (e.g. after an intentional key rotation).</summary>
    public virtual void Forget(string host, int port)
    {
        lock (_lock)
        {
            var entries = Load();
            // The file is rewritten only when an entry was actually removed.
            if (entries.Remove($"{host}:{port}"))
            {
                Save(entries);
            }
        }
    }

    private Dictionary<string, string> Load()
    {
        if (_entries is not null)
        {
            return _entries;
        }

        try
        {
            _entries = File.Exists(_paths.KnownHostsFile)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_paths.KnownHostsFile))
                  ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }
        catch (Exception ex)
        {
            // An unreadable or malformed store is not taken as empty: nothing is cached, the
            // connection is refused and the file is left as it is for the next attempt.
            throw new IOException($"The known hosts file {_paths.KnownHostsFile} cannot be read", ex);
        }

        return _entries;
    }

    private void Save(Dictionary<string, string> entries)
    {
        // Creates the parent directory on first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_paths.KnownHostsFile)!);
        File.WriteAllText(_paths.KnownHostsFile, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
    }
}
