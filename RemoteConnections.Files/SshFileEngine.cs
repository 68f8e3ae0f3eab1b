using System.Net.Sockets;
using RemoteConnections.Core;
using RemoteConnections.Core.Terminal;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;
using Renci.SshNet.Sftp;

namespace RemoteConnections.Files;

/// <summary>The ssh engine: files over sftp, or over the shell with scp for transfers where the server is set to the
/// shell protocol.</summary>
public sealed class SshFileEngine(FileServer server, KnownHosts knownHosts, string home, IJumpPrompts? prompts = null) : IFileEngine, IDisposable
{
   /// <summary>A key that offers only the signature algorithms the engine will use.</summary>
   public sealed class KeySignatures(IPrivateKeySource key, bool legacy) : IPrivateKeySource
   {
      public IReadOnlyCollection<HostAlgorithm> HostKeyAlgorithms { get; } = [.. key.HostKeyAlgorithms.Where(a => SshAlgorithms.Offered(a.Name, SshAlgorithms.LegacyPublicKeys, legacy))];
   }

   readonly FileServer server=server;
   readonly KnownHosts knownHosts=knownHosts;
   readonly string home=home;
   readonly Lock                      @lock=   new( );
   readonly JumpWay                   jumps=   new(server, knownHosts, home, prompts);
   SftpClient?                        sftp;
   SshClient?                         shell;
   ScpClient?                         scp;
   string?                            password;
   HostKeyIssue?                      hostKeyIssue;
   bool                               connected;
   /// <summary>The tunnel through the jump hosts, if there is one.</summary>
   internal JumpTunnel?               Way     => way;
   JumpTunnel?                        way;
   bool                               keyNotTrusted;

   public bool HandlesFolders => true;
   /// <summary>sftp, unless the server is set to talk through the shell.</summary>
   bool Sftp => server.Protocol!=Core.ConnectionType.Scp;
   /// <summary>The server's login name, else the local user's.</summary>
   string User => server.User.Length>0 ? server.User : Environment.UserName;

   /// <summary>What was agreed on the live session: the key exchange, the host key (which names its type), the cipher.</summary>
   internal string Algorithms
   {
      get
      {
         ConnectionInfo? info=((BaseClient?)sftp??shell)?.ConnectionInfo;
         return info is null ? "" : $"{info.CurrentKeyExchangeAlgorithm}, {info.CurrentHostKeyAlgorithm}, {info.CurrentServerEncryption}";
      }
   }

   /// <returns>Where the listing starts: the server's path, else the login folder.</returns>
   public async Task<string> ConnectAsync(string? password, CancellationToken cancel=default)
   {
      //Starts clean: whatever an earlier connect left open goes first.
      Disconnect();
      if (server.Host.Length==0)
         throw new FileEngineException(FileProblem.NoServer);
      this.password=password;
      connected=false;
      hostKeyIssue=null;
      keyNotTrusted=false;

      try
      {
         //The jump hosts connect before the client dials through them.
         if (jumps.IsNeeded)
         {
            JumpChain chain=await jumps.OpenAsync(cancel).ConfigureAwait(false);
            way=chain.Tunnel(server.Host, server.Port, true);
         }
         if (Sftp)
         {
            SftpClient client=new(MakeConnection()){OperationTimeout=TimeSpan.FromMinutes(2)};
            Hook(client);
            // The client is published under the lock before it connects, so a Disconnect from
            // another thread can close a connect still under way.
            using (@lock.EnterScope( ))
               sftp=client;
            // The tunnel is told a client is coming before the client dials, so the forward is
            // ready when it connects.
            way?.Expect();
            await client.ConnectAsync(cancel).ConfigureAwait(false);
            // Set only once the session is up; Translate reads it to tell a lost connection from
            // one that never came up.
            connected=true;
            // The keep-alive is set once connected, so it runs only on a live session.
            client.KeepAliveInterval=TimeSpan.FromSeconds(30);
            return server.Path.Length>0 ? server.Path : ((client.WorkingDirectory is {Length: >0}wd) ? wd : "/");
         }
         SshClient session=new(MakeConnection());
         Hook(session);
         // As for sftp, the client is stored first so a Disconnect can reach it while it connects.
         using (@lock.EnterScope( ))
            shell=session;
         // The tunnel is told a client is coming before the client dials, so the forward is ready
         // when it connects.
         way?.Expect();
         await session.ConnectAsync(cancel).ConfigureAwait(false);
         connected=true;
         session.KeepAliveInterval=TimeSpan.FromSeconds(30);
         if (server.Path.Length>0)
            return server.Path;
         // The shell's start folder comes from pwd; anything that is not an absolute path falls
         // back to the root.
         string start=(await Shell("pwd", cancel).ConfigureAwait(false)).Trim( );
         return start.StartsWith('/') ? start : "/";
      }
      catch (Exception error) when (error is OperationCanceledException or FileEngineException)
      {
         // A cancellation or the engine's own error is passed on as it is, after the half-open
         // clients and tunnel are closed.
         Disconnect();
         throw;
      }
      catch (Exception error)
      {
         Disconnect();
         throw Translate(error);
      }
   }

   /// <summary>New connection settings for one client: the keys, the password, the algorithms.</summary>
   ConnectionInfo MakeConnection()
   {
      string                     user  =User;
      List<AuthenticationMethod> tries =[];
      //Each key offers only the signature algorithms the engine talks.
      List<IPrivateKeySource>    keys=[..KeyFiles( ).Select(k => new KeySignatures(k, server.Legacy))];

      if (keys.Count>0)
         tries.Add(new PrivateKeyAuthenticationMethod(user, [.. keys]));
      string?                    password=this.password;

      if (password is not null)
      {
         tries.Add(new PasswordAuthenticationMethod(user, password));
         KeyboardInteractiveAuthenticationMethod interactive=new(user);
         //A prompt that shows what is typed asks for the name, the others for the password.
         interactive.AuthenticationPrompt+=delegate(object? _, Renci.SshNet.Common.AuthenticationPromptEventArgs e)
         {
            foreach (AuthenticationPrompt item in e.Prompts)
               item.Response=item.IsEchoed ? user : password;
         };
         tries.Add(interactive);
      }
      // Without a key and a password the client still needs one method, so it tries none.
      if (tries.Count==0) //no key and no password: sign in without either
         tries.Add(new NoneAuthenticationMethod(user));
      // Through a tunnel the client dials the tunnel's local end, not the server itself; the host
      // key is still checked against the server's name and port.
      ConnectionInfo connection=new(way?.Host??server.Host, way?.Port??server.Port, user, [.. tries]){Timeout=TimeSpan.FromSeconds(30)};
      // The restriction runs before the reordering, so only algorithms still offered can be moved
      // to the front.
      Restrict(connection, server.Legacy);
      //The host key algorithms the known hosts file already has for this host lead the list.
      int rank=0;

      foreach (string type in knownHosts.KnownTypes(server.Host, server.Port))
         foreach (string algorithm in SshAlgorithms.HostKeyAlgorithmsFor(type))
            if (connection.HostKeyAlgorithms.ContainsKey(algorithm))
               connection.HostKeyAlgorithms.SetPosition(algorithm, rank++);
      return connection;
   }

   /// <summary>Cuts the algorithms offered to the ones the engine talks, the legacy ones only when asked for.</summary>
   public static void Restrict(ConnectionInfo info, bool legacy)
   {
      foreach (string name in info.KeyExchangeAlgorithms.Keys.ToList( ))
         if (!SshAlgorithms.Offered(name, SshAlgorithms.LegacyKeyExchange, legacy))
            info.KeyExchangeAlgorithms.Remove(name);
      foreach (string name in info.HostKeyAlgorithms.Keys.ToList( ))
         if (!SshAlgorithms.Offered(name, SshAlgorithms.LegacyHostKeys, legacy))
            info.HostKeyAlgorithms.Remove(name);
      foreach (string name in info.Encryptions.Keys.ToList( ))
         if (!SshAlgorithms.Offered(name, SshAlgorithms.LegacyCiphers, legacy))
            info.Encryptions.Remove(name);
      foreach (string name in info.HmacAlgorithms.Keys.ToList( ))
         if (!SshAlgorithms.Offered(name, SshAlgorithms.LegacyMacs, legacy))
            info.HmacAlgorithms.Remove(name);
   }

   /// <summary>The key files to offer: the server's own, else the default ones that exist.</summary>
   List<IPrivateKeySource> KeyFiles()
   {
      string?      stored    =server.KeyFileHere(home);
      // A key file set on the server is the only one offered, even when it fails to load; the
      // defaults are used only when none is set.
      List<string> paths     =stored is not null ? [stored] : [.. SshAlgorithms.DefaultKeyFiles(home).Where(File.Exists)];
      List<IPrivateKeySource> keys=[];

      foreach (string path in paths)
         try
         {keys.Add(new PrivateKeyFile(path));}
         //A key file that cannot be read or parsed is left out.
         catch (Exception error) when (error is SshException or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException)
         {}
      return keys;
   }

   /// <summary>Checks the server's host key and keeps what was wrong with it, or that the user said no, for the error.</summary>
   void Hook(BaseClient client)
   {
      if (jumps.IsNeeded)
      {
         HostKeyCheck check=new(knownHosts, jumps.Prompts, server.Name.Length>0 ? server.Name : server.Host, server.Host, server.Port);

         client.HostKeyReceived+=delegate(object? _, Renci.SshNet.Common.HostKeyEventArgs e)
         {
            check.Check(e);
            if (check.Issue is {} issue)
               hostKeyIssue=issue;
            // A host key the user turned down makes every later error read as cancelled.
            if (check.Cancelled)
               keyNotTrusted=true;
         };
         return;
      }
      client.HostKeyReceived+=delegate(object? _, Renci.SshNet.Common.HostKeyEventArgs e)
      {
         HostKeyVerdict verdict=knownHosts.Check(server.Host, server.Port, e.HostKey, out int saved);

         switch (verdict)
         {
            // A host seen for the first time is trusted and written to the known hosts file; a
            // failed write still lets the connection go on.
            case HostKeyVerdict.New:
               e.CanTrust=true;
               try
               {knownHosts.Add(server.Host, server.Port, e.HostKey);}
               catch (Exception error) when (error is IOException or UnauthorizedAccessException)
               {}
               break;
            case HostKeyVerdict.Known:
               e.CanTrust=true;
               break;
            default:
               // Any other verdict refuses the key and keeps why, so Translate can report the
               // changed key rather than a plain connection error.
               e.CanTrust=false; //refused; the issue says why
               hostKeyIssue=new(verdict==HostKeyVerdict.Revoked, KnownHosts.KeyType(e.HostKey), e.FingerPrintSHA256, knownHosts.Path, saved);
               break;
         }
      };
   }

   public void Disconnect()
   {
      SftpClient? oldSftp;
      SshClient?  oldShell;
      ScpClient?  oldScp;

      // The clients are taken out under the lock and closed outside it, so a slow disconnect never
      // holds the lock.
      using (@lock.EnterScope( ))
      {
         oldSftp=sftp;
         oldShell=shell;
         oldScp=scp;
         sftp=null;
         shell=null;
         scp=null;
      }
      foreach (BaseClient? client in (BaseClient?[])[oldSftp, oldShell, oldScp])
         if (client is not null)
         {
            // A client already dropped or disposed can throw on disconnect; it is disposed anyway.
            try
            {if (client.IsConnected) client.Disconnect( );}
            catch (Exception error) when (error is SshException or SocketException or ObjectDisposedException or InvalidOperationException)
            {}
            client.Dispose( );
         }
      // The tunnel is closed after the clients that run through it, then the jump hosts behind it.
      JumpTunnel? relay=way;
      way=null;
      relay?.Dispose( );
      jumps.Close( );
   }

   public void Dispose()
   {
      Disconnect( );
      // The password is dropped only here; Disconnect keeps it so a reconnect can reuse it.
      password=null;
   }

   /// <summary>The sftp session, or an error when there is none.</summary>
   SftpClient SftpClient
      =>           sftp??throw new FileEngineException(FileProblem.Failed, "Not connected.");

   /// <summary>The scp client, connected anew when the last one dropped.</summary>
   async Task<ScpClient> ScpAsync(CancellationToken cancel)
   {
      using (@lock.EnterScope( ))
      {
         ScpClient? existing=scp;
         if (existing is {IsConnected: true})
            return existing;
      }
      ScpClient  client=new(MakeConnection( ), RemotePathTransformation.ShellQuote){OperationTimeout=TimeSpan.FromMinutes(2)};
      Hook(client);
      way?.Expect();
      try
      {
         await client.ConnectAsync(cancel).ConfigureAwait(false);
      }
      catch
      {
         client.Dispose( ); //a client that never connected is not kept, so nothing of it stays open
         throw;
      }
      using (@lock.EnterScope( ))
      {
         // Another transfer may have connected while this one dialled; the first connected client
         // is kept so only one stays open.
         ScpClient? existing=scp;
         if (existing is {IsConnected: true})
         {
            client.Dispose( ); //a transfer raced us to the reconnect; one channel serves both
            return existing;
         }
         // A dropped earlier client is disposed before it is replaced, so no channel is left open.
         scp?.Dispose( );
         scp=client;
      }
      return client;
   }

   /// <summary>Runs one command line on the shell session; an exit other than 0 throws with the last line of its errors.</summary>
   async Task<string> Shell(string command, CancellationToken cancel)
   {
      SshClient client=shell??throw new FileEngineException(FileProblem.Failed, "Not connected.");
      using SshCommand run=client.CreateCommand(command);
      run.CommandTimeout=TimeSpan.FromMinutes(2);
      await run.ExecuteAsync(cancel).ConfigureAwait(false);
      // A command that gives no exit status counts as success.
      if (run.ExitStatus is {} status && status!=0)
         throw new FileEngineException(FileProblem.Failed, LastLine(run.Error) is {Length: >0}said ? said : $"\"{command.Split(' ')[0]}\" ended with {status}.");
      return run.Result;
   }

   static string LastLine(string? text)
      =>                                              (text??"").Split('\n').Select(l => l.Trim( )).LastOrDefault(l => l.Length>0)??"";

   /// <summary>A path in single quotes for the shell.</summary>
   internal static string Quote(string path)
      =>                                              $"'{path.Replace("'", "'\\''", StringComparison.Ordinal)}'";

   /// <summary>Progress over a tree: the bytes already counted, and to count from.</summary>
   sealed class Counter(IProgress<long>? progress)
   {
      public long Total  { get; private set; }

      public void Set(long total)
      {
         //the count never goes back
         if (total<Total)
            return;
         Total=total;
         progress?.Report(total);
      }
   }

   public Task<IReadOnlyList<RemoteItem>> ListAsync(string folder, CancellationToken cancel=default)
         => Run(async ( ) =>
            {
               if (!Sftp)
                  return Listing.Parse(await Shell($"LC_ALL=C ls -la {Quote(folder)}", cancel).ConfigureAwait(false));
               //Names that are not safe to use are left out.
               List<RemoteItem> items=[];

               await foreach (ISftpFile received in SftpClient.ListDirectoryAsync(folder, cancel).ConfigureAwait(false))
                  if (RemoteNames.IsSafe(received.Name))
                  {
                     RemoteKind kind=received.IsDirectory ? RemoteKind.Folder
                        : received.IsSymbolicLink ? RemoteKind.Link : RemoteKind.File;

                     // A folder's size is shown as 0, not the size its entry reports.
                     items.Add(new(received.Name, kind, kind==RemoteKind.Folder ? 0 : received.Length, received.LastWriteTime, ""));
                  }
               return Listing.Sort(items);
            });

   public Task DownloadAsync(RemoteItem item, string folder, string localPath, IProgress<long>? progress=null, CancellationToken cancel=default)
         => Run(async ( ) =>
            {
               string               source =RemotePath.Join(folder, item.Name);
               // A link or other entry is checked on the server, so a link to a folder downloads
               // as a folder.
               bool                 isFolder=item.Kind==RemoteKind.Folder||item.Kind!=RemoteKind.File&&await IsFolder(source, cancel).ConfigureAwait(false);

               if (Sftp)
               {
                  Counter           counter=new(progress);
                  if (isFolder)
                     await DownloadFolder(source, localPath, counter, cancel).ConfigureAwait(false);
                  else
                     await DownloadFile(source, localPath, counter, cancel).ConfigureAwait(false);
               }
               else
               {
                  ScpClient         client =await ScpAsync(cancel).ConfigureAwait(false);

                  //scp reports progress per file: the running total adds up each file's bytes.
                  await Task.Run(delegate
                  {
                     long            before=0;
                     long            total =0;
                     EventHandler<Renci.SshNet.Common.ScpDownloadEventArgs> count=delegate(object? sender, Renci.SshNet.Common.ScpDownloadEventArgs e)
                     {
                        // A drop below the last count means a new file started, so its bytes count
                        // from zero; e.g. 900 of 1000, then 200 of the next file adds 200, not
                        // -700.
                        if (e.Downloaded<before) //a file boundary resets to zero
                           before=0;
                        total+=e.Downloaded-before;
                        // A finished file resets the mark, so the next file's first report is
                        // counted whole rather than as a difference.
                        before=e.Downloaded==e.Size ? 0 : e.Downloaded;
                        progress?.Report(total);
                     };
                     client.Downloading+=count;
                     try
                     {
                           if (isFolder)
                           {
                              Directory.CreateDirectory(localPath);
                              client.Download(source, new DirectoryInfo(localPath));
                           }
                           else
                              client.Download(source, new FileInfo(localPath));
                     }
                     finally
                     {
                           client.Downloading-=count;
                     }
                  }, cancel).ConfigureAwait(false);
               }
               return true;
            });

   /// <summary>True when the path is a folder: one whose listing opens over sftp, or one the shell's test -d takes.</summary>
   async Task<bool> IsFolder(string path, CancellationToken cancel)
   {
      if (!Sftp)
         return (await Shell($"test -d {Quote(path)} && echo folder || echo file", cancel).ConfigureAwait(false)).Trim( )=="folder";
      try
      {
         await foreach (ISftpFile _ in SftpClient.ListDirectoryAsync(path, cancel).ConfigureAwait(false))
            return true;
         // A folder that opens but lists nothing is still a folder.
         return true; //an empty folder lists nothing
      }
      catch (SftpPathNotFoundException) //not there
      {
         return false;
      }
      catch (SshException) //not a folder
      {
         return false;
      }
   }

   static RemoteKind KindOf(ISftpFile file)
      =>                                              file.IsSymbolicLink ? RemoteKind.Link : file.IsDirectory ? RemoteKind.Folder : RemoteKind.File;

   /// <summary>The named entry as the folder lists it now; an error when it is gone.</summary>
   async Task<ISftpFile> Listed(string folder, string name, CancellationToken cancel)
   {
      await foreach (ISftpFile entry in SftpClient.ListDirectoryAsync(folder, cancel).ConfigureAwait(false))
         if (entry.Name==name)
            return entry;
      throw new FileEngineException(FileProblem.Failed, $"\"{name}\" is not there any more.");
   }

   /// <summary>A folder's entries, with the folder's path as the server names it in them; the path is null when the folder is empty.</summary>
   async Task<(string? Path, List<ISftpFile> Entries)> ListEntries(string path, CancellationToken cancel)
   {
      List<ISftpFile> entries=[];

      await foreach (ISftpFile entry in SftpClient.ListDirectoryAsync(path, cancel).ConfigureAwait(false))
         entries.Add(entry);
      // The folder's own path is cut from the first entry's full name: "/srv/a/x" less "x" and its
      // slash leaves "/srv/a"; Math.Max keeps a name longer than its full name from going below
      // zero.
      return (entries.Count==0 ? null : entries[0].FullName[..Math.Max(0, entries[0].FullName.Length-entries[0].Name.Length-1)], entries);
   }

   /// <summary>FolderDelete's listing of a folder; a folder whose listing names another path is not deleted.</summary>
   async Task<IReadOnlyList<DeleteEntry<ISftpFile>>> DeleteListing(ISftpFile folder, CancellationToken cancel)
   {
      (string? path, List<ISftpFile> listed)=await ListEntries(folder.FullName, cancel).ConfigureAwait(false);
      // A folder whose entries name a path other than its own leads somewhere else, so the delete
      // stops before anything in it is removed.
      if (path is not null && path!=folder.FullName)
         throw new FileEngineException(FileProblem.Failed, $"\"{folder.Name}\" leads to another folder ({path}): not deleted.");
      return listed.Select(e => new DeleteEntry<ISftpFile>(e.Name, KindOf(e), e)).ToList();
   }

   async Task Remove(ISftpFile file, RemoteKind kind, CancellationToken cancel)
   {
      try
      {await file.DeleteAsync(cancel).ConfigureAwait(false);}
      catch (SshException) when (kind==RemoteKind.Link)
      {
         //A link the remove failed on goes as a folder when its listing names its own path.
         string? real=null;
         try
         {(real, _)=await ListEntries(file.FullName, cancel).ConfigureAwait(false);}
         catch (SshException)
         {}
         // Only a link whose listing names its own path is removed as a folder; a link that lists
         // another path, or none, keeps the remove's first error.
         if (real!=file.FullName)
            throw; //otherwise the remove's error stands
         await SftpClient.DeleteDirectoryAsync(file.FullName, cancel).ConfigureAwait(false);
      }
   }

   async Task DownloadFile(string source, string localPath, Counter counter, CancellationToken cancel)
   {
      long                start=counter.Total;
      await using FileStream output=new(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, true);
      await SftpClient.DownloadFileAsync(source, output, new Progress<Renci.SshNet.DownloadFileProgressReport>(report => counter.Set(start+(long)report.TotalBytesDownloaded)), cancel).ConfigureAwait(false);
      // The final count uses the file's length, so a last report that never came still brings the
      // total to the end.
      counter.Set(start+output.Length);
   }

   /// <summary>A remote folder into a local one; links in it are left out.</summary>
   async Task DownloadFolder(string source, string localPath, Counter counter, CancellationToken cancel)
   {
      Directory.CreateDirectory(localPath);
      List<RemoteItem>    children=[];

      await foreach (ISftpFile child in SftpClient.ListDirectoryAsync(source, cancel).ConfigureAwait(false))
         if (RemoteNames.IsSafe(child.Name) && !child.IsSymbolicLink)
            children.Add(new(child.Name, child.IsDirectory ? RemoteKind.Folder : RemoteKind.File, child.Length, null, ""));
      foreach (RemoteItem child in children)
      {
         // The local name is made safe for this machine before it becomes part of the path.
         string         into=Path.Combine(localPath, LocalNames.Safe(child.Name));

         if (child.IsFolder)
            await DownloadFolder(RemotePath.Join(source, child.Name), into, counter, cancel).ConfigureAwait(false);
         else
            await DownloadFile(RemotePath.Join(source, child.Name), into, counter, cancel).ConfigureAwait(false);
      }
   }

   public Task UploadAsync(string localPath, string folder, IProgress<long>? progress=null, CancellationToken cancel=default)
         => Run(async ( ) =>
            {
               // A trailing separator is trimmed first, so "C:\\data\\" still uploads as "data".
               string             target=RemotePath.Join(folder, Path.GetFileName(Path.TrimEndingDirectorySeparator(localPath)));
               bool               isFolder=Directory.Exists(localPath);

               if (!isFolder &&! File.Exists(localPath))
                  throw new FileEngineException(FileProblem.Failed, $"\"{localPath}\" is not there.");
               if (Sftp)
               {
                  Counter           counter=new(progress);
                  if (isFolder)
                     await UploadFolder(localPath, target, counter, cancel).ConfigureAwait(false);
                  else
                     await UploadFile(localPath, target, counter, cancel).ConfigureAwait(false);
               }
               else
               {
                  //scp puts a folder's contents into a folder that has to be there first.
                  if (isFolder)
                     await Shell($"mkdir -p {Quote(target)}", cancel).ConfigureAwait(false);
                  ScpClient         client =await ScpAsync(cancel).ConfigureAwait(false);

                  await Task.Run(delegate
                  {
                     long            before=0;
                     long            total =0;
                     EventHandler<Renci.SshNet.Common.ScpUploadEventArgs> count=delegate(object? sender, Renci.SshNet.Common.ScpUploadEventArgs e)
                     {
                        // As on download, a count lower than the last means a new file started and
                        // its bytes count from zero.
                        if (e.Uploaded<before)
                           before=0;
                        total+=e.Uploaded-before;
                        // A finished file resets the mark so the next file counts in full.
                        before=e.Uploaded==e.Size ? 0 : e.Uploaded;
                        progress?.Report(total);
                     };
                     client.Uploading+=count;
                     try
                     {
                        if (isFolder)
                           client.Upload(new DirectoryInfo(localPath), target);
                        else
                           client.Upload(new FileInfo(localPath), target);
                     }
                     finally
                     {
                        client.Uploading-=count;
                     }
                  }, cancel).ConfigureAwait(false);
               }
               return true;
            });

   /// <summary>One local file onto the server, over what is there.</summary>
   async Task UploadFile(string localPath, string target, Counter counter, CancellationToken cancel)
   {
      long                start=counter.Total;
      await using FileStream input=new(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true);
      await SftpClient.UploadFileAsync(input, target, true, new Progress<Renci.SshNet.UploadFileProgressReport>(report => counter.Set(start+(long)report.TotalBytesUploaded)), cancel).ConfigureAwait(false);
      // The final count uses the file's length, so progress ends at the full size even without a
      // last report.
      counter.Set(start+input.Length);
   }

   /// <summary>A local folder onto the server, into one already there if it is; links to folders are left out.</summary>
   async Task UploadFolder(string localPath, string target, Counter counter, CancellationToken cancel)
   {
      try
      {await SftpClient.CreateDirectoryAsync(target, cancel).ConfigureAwait(false);}
      catch (SshException)
      {
         // A folder that already exists is used as it is; the error stands only when nothing is at
         // the target.
         if (!await SftpClient.ExistsAsync(target, cancel).ConfigureAwait(false))
            throw; //failed and nothing is there
      }
      foreach (string item in Directory.EnumerateFiles(localPath))
         await UploadFile(item, RemotePath.Join(target, Path.GetFileName(item)), counter, cancel).ConfigureAwait(false);
      foreach (string item in Directory.EnumerateDirectories(localPath))
         if (new DirectoryInfo(item).LinkTarget is null)
            await UploadFolder(item, RemotePath.Join(target, Path.GetFileName(item)), counter, cancel).ConfigureAwait(false);
   }

   public Task MakeFolderAsync(string name, string folder, CancellationToken cancel=default)
         => Run(async ( ) =>
            {
               string             made  =RemotePath.Join(folder, name);

               if (Sftp)
                  await SftpClient.CreateDirectoryAsync(made, cancel).ConfigureAwait(false);
               else
                  await Shell($"mkdir {Quote(made)}", cancel).ConfigureAwait(false);
               return true;
            });

   public Task RenameAsync(RemoteItem item, string folder, string newName, CancellationToken cancel=default)
         => Run(async ( ) =>
            {
               string              old  =RemotePath.Join(folder, item.Name);
               string              renamed=RemotePath.Join(folder, newName);

               if (Sftp)
               {
                  // The entry is listed afresh, so a rename of something gone fails with a clear
                  // message.
                  ISftpFile         entry=await Listed(folder, item.Name, cancel).ConfigureAwait(false);
                  // MoveTo blocks, so it runs off the caller's thread.
                  await Task.Run(( ) => entry.MoveTo(renamed), cancel).ConfigureAwait(false);
               }
               else
                  await Shell($"mv {Quote(old)} {Quote(renamed)}", cancel).ConfigureAwait(false);
               return true;
            });

   public Task DeleteAsync(RemoteItem item, string folder, CancellationToken cancel=default)
         => Run(async ( ) =>
            {
               string              path =RemotePath.Join(folder, item.Name);

               if (!Sftp)
                  await Shell($"rm -rf {Quote(path)}", cancel).ConfigureAwait(false);
               else
               {
                  // The entry is listed afresh so its kind is what the server says now, not what
                  // the earlier listing showed.
                  ISftpFile         file =await Listed(folder, item.Name, cancel).ConfigureAwait(false);
                  RemoteKind        kind =KindOf(file);

                  //A link is removed as the link it is, never followed.
                  if (kind==RemoteKind.Folder)
                     await FolderDelete.RunAsync(file, DeleteListing, Remove, cancel).ConfigureAwait(false);
                  else
                     await Remove(file, kind, cancel).ConfigureAwait(false);
               }
               return true;
            });

   /// <summary>Runs one operation; an error other than a cancellation or the engine's own is translated.</summary>
   async Task<T> Run<T>(Func<Task<T>> work)
   {
      try
      {return await work( ).ConfigureAwait(false);}
      catch (Exception error) when (error is OperationCanceledException or FileEngineException)
      {throw;}
      catch (Exception error)
      {throw Translate(error);}
   }

   async Task Run(Func<Task<bool>> work)
         => await Run<bool>(work).ConfigureAwait(false);

   /// <returns>What to tell the panel: it keys off the type and the progress line off the message alone.</returns>
   Exception Translate(Exception error)
   {
      // Once the user turned down the host key, every error reads as a cancellation with no
      // message.
      if (keyNotTrusted)
         return new FileEngineException(FileProblem.Cancelled, "", error);
      return error switch
         {
               //before the connection cases: the user can do something about this one
               Renci.SshNet.Common.SshAuthenticationException   => new FileEngineException(FileProblem.NeedsPassword, error.Message, error),
               Renci.SshNet.Common.SshConnectionException when hostKeyIssue is {}issue => new FileEngineException(FileProblem.HostKeyChanged, error.Message, error){HostKey=issue},
               //A session that was up and went is a loss; one that never came up is a failure.
               Renci.SshNet.Common.SshConnectionException or SocketException or ObjectDisposedException when connected => new FileEngineException(FileProblem.ConnectionLost, error.Message, error),
               SftpPathNotFoundException or SftpPermissionDeniedException                                => new FileEngineException(FileProblem.Failed, error.Message, error),
               //scp's message ends with what the server said
               ScpException                                     => new FileEngineException(FileProblem.Failed, LastLine(error.Message), error),
               SshException or IOException or UnauthorizedAccessException or TimeoutException   => new FileEngineException(FileProblem.Failed, error.Message, error),
               _                                                => new FileEngineException(FileProblem.Failed, error.Message, error)
         };
   }
}
