/*
 * Declares the contract the browser model drives over one connection, and the questions a chain of
 * hops puts to whoever answers prompts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RemoteConnections.Core;

namespace RemoteConnections.Files
{
    public interface IFileEngine : IDisposable
    {
        bool HandlesFolders { get; }
        /// <summary>
        /// The returned string becomes the browser's home folder; an empty one makes it start at
        /// "/".
        /// </summary>
        Task<string> ConnectAsync(string? password, CancellationToken cancel = default);
        Task<IReadOnlyList<RemoteItem>> ListAsync(string folder, CancellationToken cancel = default);
        /// <summary>
        /// Progress reports bytes copied so far; the browser ignores ticks that arrive after the
        /// transfer has ended.
        /// </summary>
        Task DownloadAsync(RemoteItem item, string folder, string localPath, IProgress<long>? progress = null, CancellationToken cancel = default);
        Task UploadAsync(string localPath, string folder, IProgress<long>? progress = null, CancellationToken cancel = default);
        Task MakeFolderAsync(string name, string folder, CancellationToken cancel = default);
        Task RenameAsync(RemoteItem item, string folder, string newName, CancellationToken cancel = default);
        Task DeleteAsync(RemoteItem item, string folder, CancellationToken cancel = default);
        void Disconnect();
    }

    public interface IJumpPrompts
    {
        bool TrustNewKey(JumpKeyQuestion question);
        string? SavedPassword(string key);
        JumpPassword? AskPassword(JumpHop hop, string? serverPrompt, bool canRemember);
        void SavePassword(string key, string password);
    }
}
