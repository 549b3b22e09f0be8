/*
 * Stores project definitions on local disk. Every public method takes the shared semaphore, does
 * its file work through the private FileFor, LoadAsync and LoadAllAsync helpers, and releases the
 * semaphore in a finally block. Listing and lookup by code read and deserialize every file on each
 * call, while lookup by id opens only one file. Loading also rebuilds each server's ComponentUrls
 * dictionary so that its keys match regardless of case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Belrotec.LogiMaster.Deploy.Projects;

/// <summary>
/// 项目存储：<see cref="LocalPaths.ProjectsDirectory"/> 下每个项目一个 <c>{id}.json</c>，整存整取。
/// It is a singleton, so one lock serialises every read and write; a save goes to a temporary file
/// first and then replaces the old one, so a reader never sees half a file.
/// </summary>
public class ProjectStore : IProjectStore
{
    /// <summary>
    /// Enums are written by name and property names match in any case, so a hand-edited file with
    /// different casing still loads.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly LocalPaths _paths;
    /// <summary>
    /// Holds one permit and is not reentrant: the private helpers must only run while a public
    /// method already holds it, and a helper that took it again would wait forever.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public ProjectStore(LocalPaths paths)
    {
        _paths = paths;
    }

    public virtual async Task<IReadOnlyList<Project>> GetListAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            return await LoadAllAsync(cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    public virtual async Task<Project?> FindAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var file = FileFor(id);
            // A missing file gives null, but a file that holds only the JSON literal null makes
            // LoadAsync throw InvalidDataException.
            return File.Exists(file) ? await LoadAsync(file, cancellationToken) : null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public virtual async Task<Project?> FindByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // A linear scan over the sorted list. If both "ABC" and "abc" exist, "ABC" wins,
            // because the ordinal sort puts uppercase 'A' (65) before 'a' (97).
            return (await LoadAllAsync(cancellationToken))
                .FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _lock.Release();
        }
    }

    public virtual async Task SaveAsync(Project project, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var file = FileFor(project.Id);
            // The temp file sits next to the target, so the move stays within one folder. A failed
            // or cancelled write leaves the previous file untouched, the leftover ends in .tmp so
            // the *.json listing skips it, and the next save overwrites it.
            var temp = file + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(project, Options), cancellationToken);
            File.Move(temp, file, overwrite: true);
        }
        finally
        {
            _lock.Release();
        }
    }

    public virtual async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // File.Delete does not throw for a missing file, so deleting an unknown id does
            // nothing.
            File.Delete(FileFor(id));
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens or braces, so each id maps to exactly one
    /// file name.
    /// </summary>
    private string FileFor(Guid id) => Path.Combine(_paths.ProjectsDirectory, id.ToString("N") + ".json");

    /// <summary>All projects, ordered by code so the list is stable between calls.</summary>
    private async Task<IReadOnlyList<Project>> LoadAllAsync(CancellationToken cancellationToken)
    {
        var projects = new List<Project>();
        // Every .json file in the folder is read as a project, so one empty or malformed file
        // makes the whole listing, and FindByCodeAsync, throw.
        foreach (var file in Directory.EnumerateFiles(_paths.ProjectsDirectory, "*.json"))
        {
            projects.Add(await LoadAsync(file, cancellationToken));
        }
        return projects.OrderBy(p => p.Code, StringComparer.Ordinal).ToList();
    }

    private static async Task<Project> LoadAsync(string file, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(file);
        var project = await JsonSerializer.DeserializeAsync<Project>(stream, Options, cancellationToken)
                      ?? throw new InvalidDataException("Empty project file: " + file);
        foreach (var server in project.Servers)
        {
            // The reader replaces the case-insensitive dictionary the initializer made with an
            // ordinal one, so component names would have to match case exactly again.
            server.ComponentUrls = new Dictionary<string, string>(server.ComponentUrls, StringComparer.OrdinalIgnoreCase);
        }
        return project;
    }
}
