namespace RemoteConnections.Files;

/// <summary>One entry in a remote folder, as the delete walk needs it.</summary>
internal readonly record struct DeleteEntry<T>(string Name, RemoteKind Kind, T Target);

/// <summary>The protocol-independent half of a recursive delete: walk the tree, remove leaves before their parent.</summary>
internal static class FolderDelete
{
    /// <summary><paramref name="list"/> returns a folder's entries, <paramref name="remove"/> deletes one thing. The folder itself goes last, once it is empty.</summary>
    public static async Task RunAsync<T>(
        T folder,
        Func<T, CancellationToken, Task<IReadOnlyList<DeleteEntry<T>>>> list,
        Func<T, RemoteKind, CancellationToken, Task> remove,
        CancellationToken cancel)
    {
        // The listing is taken once, before anything below it is deleted, so removals during the
        // walk do not change which entries are visited.
        IReadOnlyList<DeleteEntry<T>> entries = await list(folder, cancel).ConfigureAwait(false);
        foreach ((string name, RemoteKind kind, T target) in entries)
        {
            cancel.ThrowIfCancellationRequested();
            // Entries whose names fail the check are left alone. The folder still holding them
            // means the final removal of this folder can fail.
            if (!RemoteNames.IsSafe(name))
            {
                continue;
            }
            if (kind == RemoteKind.Folder)
            {
                // A subfolder is emptied and removed by the recursive call itself, so it must not
                // also be passed to remove here.
                await RunAsync(target, list, remove, cancel).ConfigureAwait(false);
                continue;
            }
            await remove(target, kind, cancel).ConfigureAwait(false);
        }
        // This runs only after every entry has been handled, so a folder is always removed after
        // its contents and never before.
        await remove(folder, RemoteKind.Folder, cancel).ConfigureAwait(false);
    }
}

/// <summary>A listing for the delete walk, handed on so the caller cannot change it.</summary>
internal sealed class ReadOnlyEntryList<T>(List<T> items) : System.Collections.ObjectModel.ReadOnlyCollection<T>(items);
