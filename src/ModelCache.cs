/*
 * Keeps one loaded snapshot per full model folder path, matched case-insensitively, and reloads it
 * when the manifest file's hash changes. Acquire returns a lease that counts an active reader.
 * When a snapshot is replaced, evicted or cleared it is marked retired, and it is disposed
 * immediately if idle or otherwise by the last lease's release. All entry state is read and
 * changed under one lock.
 */
using System.Collections.Concurrent;
using System.Runtime;

namespace ObroVex;

/// <summary>Process-lifetime model cache with reference counting and safe disposal while a prediction is active.</summary>
public static class ModelCache
{
    private static readonly object Sync = new();
    private static readonly Dictionary<string, Entry> Entries = new(StringComparer.OrdinalIgnoreCase);

    public static Lease Acquire(string folder, Action<string>? warning = null)
    {
        // Normalizing the path lets relative and absolute references to one folder share an entry.
        folder = Path.GetFullPath(folder);
        lock (Sync)
        {
            Entries.TryGetValue(folder, out var entry);
            try
            {
                // The manifest is read and hashed on every Acquire; a snapshot is only rebuilt
                // when the hash differs.
                var hash = ModelJson.Hash(File.ReadAllBytes(Path.Combine(folder, "manifest.json")));
                if (entry is null || entry.Snapshot.ManifestHash != hash)
                {
                    // The replacement is built before the old entry is retired, so a load failure
                    // leaves the old entry in place.
                    var replacement = new Entry(new ModelSnapshot(folder));
                    if (entry is not null)
                    {
                        // Atomically retire an old version; at most one final retirement can occur.
                        entry.Retired = true;
                        if (entry.Readers == 0) entry.Snapshot.Dispose();
                    }
                    Entries[folder] = entry = replacement;
                }
            }
            catch (Exception ex) when (entry is not null && ex is not OutOfMemoryException)
            {
                // Only when an older entry exists is the failure downgraded to a warning; a first
                // load that fails propagates its exception.
                warning?.Invoke("New model rejected; retaining version " + entry.Snapshot.Manifest.VersionId + ": " + ex.Message);
            }

            // The null-forgiving operator holds because either an entry existed or a replacement
            // was assigned before any exception could be swallowed.
            entry!.LastUsed = DateTime.UtcNow;
            // Evicts idle entries other than this folder, least recently used first, to bring the
            // count toward 32. For example, 35 entries remove up to 3, fewer if not enough are
            // idle.
            foreach (var stale in Entries.Where(p => p.Key != folder && p.Value.Readers == 0).OrderBy(p => p.Value.LastUsed)
                .Take(Math.Max(0, Entries.Count - 32)).ToArray())
            {
                Entries.Remove(stale.Key);
                stale.Value.Retired = true;
                stale.Value.Snapshot.Dispose();
            }
            // The count is raised inside the lock, so eviction or replacement cannot dispose this
            // snapshot before the lease is handed out.
            entry.Readers++;
            var held = entry;
            return new Lease(held.Snapshot, () =>
            {
                lock (Sync)
                {
                    held.Readers--;
                    if (held.Retired && held.Readers == 0) held.Snapshot.Dispose();
                }
            });
        }
    }

    /// <summary>
    /// Entries still leased are disposed later, when their last lease is released.
    /// </summary>
    public static void Clear()
    {
        lock (Sync)
        {
            foreach (var entry in Entries.Values)
            {
                entry.Retired = true;
                if (entry.Readers == 0) entry.Snapshot.Dispose();
            }
            Entries.Clear();
        }
    }

    private sealed class Entry(ModelSnapshot snapshot)
    {
        public int Readers;
        public bool Retired;
        public DateTime LastUsed = DateTime.UtcNow;
        public ModelSnapshot Snapshot { get; } = snapshot;
    }

    public sealed class Lease : IDisposable
    {
        private Action? release;
        public ModelSnapshot Snapshot { get; }
        internal Lease(ModelSnapshot snapshot, Action release) { Snapshot = snapshot; this.release = release; }
        /// <summary>
        /// Interlocked.Exchange lets the release callback run at most once, even if Dispose is
        /// called repeatedly or concurrently.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref release, null)?.Invoke();
    }
}
