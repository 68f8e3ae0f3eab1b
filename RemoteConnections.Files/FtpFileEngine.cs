/*
 * Connects to one FTP server, directly or through a SOCKS5 tunnel over SSH jump hosts, then lists,
 * copies, renames and deletes files there. ConnectAsync checks the inputs, stores the login and
 * opens the browsing session. Browsing, renaming, folder creation and deletion all run on that one
 * session, one at a time. Downloads and uploads run, also one at a time, on a second session that
 * is opened on first use with the same settings. Library errors leave the class as
 * FileEngineException; Disconnect disposes both sessions and the tunnel.
 */
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using FluentFTP;
using FluentFTP.Exceptions;
using FluentFTP.Proxy;
using FluentFTP.Proxy.AsyncProxy;
using Renci.SshNet.Common;

namespace RemoteConnections.Files;

/// <summary>Browse an FTP server and copy files to and from it.</summary>
public sealed class FtpFileEngine : IFileEngine
{
    /// <summary>
    /// Server settings read by ConnectAsync and MakeClient; no method here changes them.
    /// </summary>
    FileServer _server;
    public FtpFileEngine(FileServer server){_server=server;}
    public JumpWay? Jumps{get;init;}
    /// <summary>Folders are not transferred over FTP; only files are copied.</summary>
    public bool HandlesFolders=>false;
    /// <summary>The TLS protocol of the browsing session. Empty when it is not encrypted or there is no session.</summary>
    internal string Encryption
    {
        // Reads _browse once, so the null check and the protocol read use the same client even if
        // Disconnect clears the field in between.
        get {var client=_browse;return client!=null&&client.IsEncrypted?client.SslProtocol.ToString():"";}
    }
    // Two sessions: browsing and copying each have their own connection, and each runs one
    // operation at a time.
    readonly SemaphoreSlim _browseTurn=new(1,1),_copyTurn=new(1,1);
    /// <summary>
    /// _browse is set by ConnectAsync and _copy is made lazily by OnCopy. Disconnect clears both.
    /// </summary>
    AsyncFtpClient? _browse,_copy;
    System.Net.NetworkCredential? _credential;    // what a reconnect logs in with
    JumpTunnel? _socks;     // the tunnel through the jump hosts, when there is one

    /// <summary>A fresh session with this server's own settings: encryption, data connection type,
    /// timeouts, and the jump tunnel as a SOCKS5 proxy when there is one.</summary>
    AsyncFtpClient MakeClient()
    {
        // Tls turns on explicit encryption. Through a tunnel the data channel is always PASVEX.
        // Otherwise Passive picks PASV and anything else picks AutoPassive. Timeouts are in
        // milliseconds: 15 s to connect and 30 s to read, on both channels.
        var config=new FtpConfig{EncryptionMode=_server.Tls?FtpEncryptionMode.Explicit:FtpEncryptionMode.None,
            DataConnectionType=_socks!=null?FtpDataConnectionType.PASVEX:_server.Passive?FtpDataConnectionType.PASV:FtpDataConnectionType.AutoPassive,
            ValidateAnyCertificate=false,ConnectTimeout=15000,ReadTimeout=30000,
            DataConnectionConnectTimeout=15000,DataConnectionReadTimeout=30000};
        var jump=_socks;
        if(jump!=null)
        {
            // The proxy dials the tunnel's host and port and asks it to reach the server's host
            // and port, logging in with the same stored credential.
            var proxy=new AsyncFtpClientSocks5Proxy(new FtpProxyProfile{ProxyHost=jump.Host,ProxyPort=jump.Port,FtpHost=_server.Host,FtpPort=_server.Port,FtpCredentials=_credential});
            proxy.Config=config;
            return proxy;
        }
        // Without a tunnel, the client dials the server directly.
        return new AsyncFtpClient(_server.Host,_credential,_server.Port,config);
    }

    public async Task<string> ConnectAsync(string? password,CancellationToken cancel=default)
    {
        // Disposes any earlier sessions and tunnel first, so a failed attempt leaves nothing
        // behind for this one.
        Disconnect();           // connect after a failure starts clean instead of borrowing its session
        if(_server.Host.Length==0) throw new FileEngineException(FileProblem.NoServer);
        // The password is checked for line breaks along with user, host and path, before anything
        // is sent.
        Sendable(_server.User,password??"",_server.Host,_server.Path);
        // A named user needs a password. With no user, the login becomes "anonymous" with whatever
        // password was given, possibly empty.
        if(_server.User.Length>0&&string.IsNullOrEmpty(password)) throw new FileEngineException(FileProblem.NeedsPassword);
        _credential=new(_server.User.Length>0?_server.User:"anonymous",password??"");
        if(Jumps is {IsNeeded:true} jumps)      // through the ssh hosts first, and FTP then dials through their tunnel
        {
            // A failure inside OpenAsync propagates as thrown. Only a failure to make the SOCKS
            // tunnel closes the jump chain here and becomes Failed.
            var chain=await jumps.OpenAsync(cancel).ConfigureAwait(false);
            try{_socks=chain.Socks();}
            catch(Exception e) when (e is System.Net.Sockets.SocketException or SshException or ObjectDisposedException)
            {jumps.Close();throw new FileEngineException(FileProblem.Failed,e.Message,e);}
        }
        var client=MakeClient();
        // Stored before Connect, so the Disconnect in the catch disposes this half-made client. On
        // cancellation it stays until the next Disconnect or ConnectAsync.
        _browse=client;
        try
        {
            await client.Connect(cancel).ConfigureAwait(false);
            // A configured path wins. Otherwise the server's PWD reply is used, and any reply not
            // starting with '/' (an empty one, say) gives "/".
            if(_server.Path.Length>0) return _server.Path;
            var pwd=await client.GetWorkingDirectory(cancel).ConfigureAwait(false);
            return pwd.StartsWith('/')?pwd:"/";       // a home we could not read reads as /
        }
        catch(Exception e) when (e is not OperationCanceledException and not FileEngineException){Disconnect();throw Translate(e);}
    }
    public void Disconnect()
    {
        var client=_browse;
        var copy=_copy;
        // Clears the fields before disposing, so other calls see "Not connected." rather than a
        // disposed client.
        _browse=_copy=null;
        client?.Dispose();
        copy?.Dispose();
        var jump=_socks;
        _socks=null;
        jump?.Dispose();
        // Jumps is closed even when no tunnel was opened, so the jump chain never outlives a
        // disconnect.
        Jumps?.Close();
    }
    /// <summary>
    /// Also forgets the login, so nothing can reconnect afterwards.
    /// </summary>
    public void Dispose(){Disconnect();_credential=null;}

    AsyncFtpClient Browse=>_browse??throw new FileEngineException(FileProblem.Failed,"Not connected.");

    async Task<T> OnBrowse<T>(Func<AsyncFtpClient,Task<T>> work,CancellationToken cancel)
    {
        // If cancellation hits while waiting, the exception leaves before the try, so a turn that
        // was never taken is never released.
        await _browseTurn.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            var client=Browse;
            // A dropped browsing session is reconnected with the stored credential before the work
            // runs.
            if(!client.IsConnected) await client.Connect(cancel).ConfigureAwait(false);
            return await work(client).ConfigureAwait(false);
        }
        catch(Exception e) when (e is not OperationCanceledException and not FileEngineException){throw Translate(e);}
        finally{_browseTurn.Release();}
    }
    async Task OnCopy(Func<AsyncFtpClient,Task> work,CancellationToken cancel)
    {
        await _copyTurn.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            // The browsing session shows that ConnectAsync succeeded. Copying is refused without
            // it, even though copying uses its own client.
            if(_browse==null) throw new FileEngineException(FileProblem.Failed,"Not connected.");
            // The first copy after a connect pays for a second login. Later copies reuse this
            // client until Disconnect.
            var client=_copy??=MakeClient();
            if(!client.IsConnected) await client.Connect(cancel).ConfigureAwait(false);
            await work(client).ConfigureAwait(false);
        }
        catch(Exception e) when (e is not OperationCanceledException and not FileEngineException){throw Translate(e);}
        finally{_copyTurn.Release();}
    }

    public async Task<IReadOnlyList<RemoteItem>> ListAsync(string folder,CancellationToken cancel=default)
    {
        Sendable(folder);
        return await OnBrowse(async client=>{
            var listing=await client.GetListing(folder,cancel).ConfigureAwait(false);
            var items=new List<RemoteItem>();
            foreach(var entry in listing)
            {
                // Entries whose names fail RemoteNames.IsSafe are dropped from the listing.
                if(!RemoteNames.IsSafe(entry.Name)) continue;
                var kind=entry.Type==FtpObjectType.Directory?RemoteKind.Folder:entry.Type==FtpObjectType.Link?RemoteKind.Link:RemoteKind.File;
                // Size is kept only for files with a positive size. A modification time of
                // DateTime.MinValue becomes null.
                items.Add(new RemoteItem(entry.Name,kind,kind==RemoteKind.File&&entry.Size>0?entry.Size:0,entry.Modified==DateTime.MinValue?null:entry.Modified));
            }
            return Listing.Sort(items);
        },cancel).ConfigureAwait(false);
    }

    public async Task DownloadAsync(RemoteItem item,string folder,string localPath,IProgress<long>? progress=null,CancellationToken cancel=default)
    {
        Sendable(folder,item.Name);
        if(item.IsFolder) throw new FileEngineException(FileProblem.FilesOnly);
        await OnCopy(async client=>{
            // A local file that already exists is resumed, not replaced. Any status other than
            // Success becomes Failed with the last reply's text, which is empty when that reply
            // succeeded.
            var done=await client.DownloadFile(localPath,RemotePath.Join(folder,item.Name),FtpLocalExists.Resume,FtpVerify.None,Report(progress),cancel).ConfigureAwait(false);
            if(done!=FtpStatus.Success) throw new FileEngineException(FileProblem.Failed,LastReply(client));
        },cancel).ConfigureAwait(false);
    }
    public async Task UploadAsync(string localPath,string folder,IProgress<long>? progress=null,CancellationToken cancel=default)
    {
        Sendable(folder,Path.GetFileName(localPath));
        if(Directory.Exists(localPath)) throw new FileEngineException(FileProblem.FilesOnly);
        if(!File.Exists(localPath)) throw new FileEngineException(FileProblem.Failed,$"\"{localPath}\" is not there.");
        await OnCopy(async client=>{
            // An existing remote file is overwritten. The false asks the library not to create the
            // remote folder, so the folder must already exist.
            var done=await client.UploadFile(localPath,RemotePath.Join(folder,Path.GetFileName(localPath)),FtpRemoteExists.Overwrite,false,FtpVerify.None,Report(progress),cancel).ConfigureAwait(false);
            if(done!=FtpStatus.Success) throw new FileEngineException(FileProblem.Failed,LastReply(client));
        },cancel).ConfigureAwait(false);
    }
    static Progress<FtpProgress>? Report(IProgress<long>? progress)
        => progress==null?null:new Progress<FtpProgress>(p=>progress.Report(p.TransferredBytes));
    static string LastReply(AsyncFtpClient client)
    {var reply=client.LastReply;return reply.Success?"":$"{reply.Code} {reply.Message}".Trim();}

    /// <summary>
    /// Runs a raw command on the browsing session; any reply that is not a success becomes Failed
    /// with its code and message, e.g. "550 Permission denied".
    /// </summary>
    Task Command(string command,CancellationToken cancel)
        => OnBrowse(async client=>{
            var reply=await client.Execute(command,cancel).ConfigureAwait(false);
            if(!reply.Success) throw new FileEngineException(FileProblem.Failed,$"{reply.Code} {reply.Message}".Trim());
            return true;
        },cancel);

    public async Task MakeFolderAsync(string name,string folder,CancellationToken cancel=default)
    {
        Sendable(folder,name);
        await Command("MKD "+RemotePath.Join(folder,name),cancel).ConfigureAwait(false);
    }
    public async Task RenameAsync(RemoteItem item,string folder,string newName,CancellationToken cancel=default)
    {
        Sendable(folder,item.Name,newName);
        await OnBrowse(async client=>{
            // Old and new names are joined to the same folder, so this renames and never moves.
            await client.Rename(RemotePath.Join(folder,item.Name),RemotePath.Join(folder,newName),cancel).ConfigureAwait(false);
            return true;
        },cancel).ConfigureAwait(false);
    }

    // The listing tells file from folder, so a folder gets RMD and a file DELE; without it the
    // item's own kind decides.
    public async Task DeleteAsync(RemoteItem item,string folder,CancellationToken cancel=default)
    {
        Sendable(folder,item.Name);
        var path=RemotePath.Join(folder,item.Name);
        // A name with no matching row gives an entry with no name, and then item.IsFolder decides
        // the kind.
        var entry=(await DeleteListing(folder,cancel).ConfigureAwait(false)).FirstOrDefault(e=>e.Name==item.Name);
        var kind=entry.Name!=null?entry.Kind:item.IsFolder?RemoteKind.Folder:RemoteKind.File;
        // Folders are handed to FolderDelete.RunAsync with this engine's deletion listing and
        // Remove as its two steps.
        if(kind==RemoteKind.Folder) await FolderDelete.RunAsync(path,DeleteListing,Remove,cancel).ConfigureAwait(false);
        else await Remove(path,kind,cancel).ConfigureAwait(false);
    }
    Task<IReadOnlyList<DeleteEntry<string>>> DeleteListing(string folder,CancellationToken cancel)
        => OnBrowse<IReadOnlyList<DeleteEntry<string>>>(async client=>{
            // ForceList: the LIST command, even where the server offers MLSD.
            var listing=await client.GetListing(folder,FtpListOption.ForceList,cancel).ConfigureAwait(false);
            var entries=new List<DeleteEntry<string>>();
            // Every row is kept, unsafe names included; DeleteEntryOf gives those an empty path.
            entries.AddRange(listing.Select(e=>DeleteEntryOf(folder,e.Name,e.Type)));
            return new ReadOnlyEntryList<DeleteEntry<string>>(entries);
        },cancel);
    /// <summary>One listing row as an entry for deleting. A name that is not safe gets no path.</summary>
    internal static DeleteEntry<string> DeleteEntryOf(string folder,string name,FtpObjectType type)
        => new(name,type==FtpObjectType.Directory?RemoteKind.Folder:type==FtpObjectType.Link?RemoteKind.Link:RemoteKind.File,
            RemoteNames.IsSafe(name)?RemotePath.Join(folder,name):"");

    Task Remove(string path,RemoteKind kind,CancellationToken cancel)
    {
        Sendable(path);
        // Only folders get RMD. Files and links both get DELE.
        return Command((kind==RemoteKind.Folder?"RMD ":"DELE ")+path,cancel);
    }

    /// <summary>No line break in anything we send as part of a command.</summary>
    internal static void Sendable(params string[] texts)
    {if(texts.Any(RemoteNames.HasLineBreak)) throw new FileEngineException(FileProblem.BadName);}

    /// <summary>
    /// Login failures map to NeedsPassword. Command failures keep the server's completion code.
    /// Other FTP errors prefer an inner non-FTP cause's message. Everything else becomes Failed
    /// with its own message.
    /// </summary>
    static FileEngineException Translate(Exception error)
    {
        if(error is FtpAuthenticationException) return new(FileProblem.NeedsPassword,error.Message,error);
        if(error is FtpCommandException command)
            return new(FileProblem.Failed,$"{command.CompletionCode} {command.Message}".Trim(),error);
        if(error is FtpException)
        {
            var inner=error.InnerException;             // an inner cause from outside FluentFTP says more
            return new(FileProblem.Failed,inner==null||inner is FtpException?error.Message:inner.Message,error);
        }
        if(error is System.Security.Authentication.AuthenticationException)
            return new(FileProblem.Failed,error.Message,error);
        return new(FileProblem.Failed,error.Message,error);
    }
}
