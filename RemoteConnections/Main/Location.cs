/*
 * Wraps a location setting and its connection library: Name comes from the setting, Root from the
 * library. Watch attaches one folder watcher to an existing library root, and Dispose releases it
 * so a later Watch can create another.
 */
using System;
using RemoteConnections.Core;
using RemoteConnections.Foundation;

namespace RemoteConnections.Main;

/// <summary>A working directory in the tree: the built-in location or a custom one.</summary>
public sealed class Location : IDisposable
{
	private FolderWatch? _watch;

	internal Location(LocationSetting setting, ConnectionLibrary library)
	{
		Setting = setting;
		Library = library;
	}

	public LocationSetting Setting { get; internal set; }
	public ConnectionLibrary Library { get; }
	public string Name => Setting.Name;
	public string Root => Library.Root;

	internal void Watch(Action changed)
	{
		if (_watch is not null || !Library.Exists) { return; }
		// If the watcher cannot be created, the location simply stays unwatched.
		try { _watch = new FolderWatch(Library.Root); _watch.Changed += changed; }
		catch (Exception ex) when (ex is System.IO.IOException or ArgumentException or UnauthorizedAccessException) { _watch = null; }
	}

	public void Dispose()
	{
		_watch?.Dispose();
		_watch = null;
	}
}
