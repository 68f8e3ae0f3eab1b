/*
 * Keeps a lock-guarded table from connection type to the factory that builds that type's view, of
 * the shape HostedSession's constructor takes. Built-in entries can be replaced or dropped, and
 * remote desktop is kept out of the table. RdpClasses probes the remote desktop control classes
 * from newest to oldest: Available checks only that a class is registered, while Creatable also
 * proves the class can be instantiated and caches the first one that can.
 */
using System.Runtime.InteropServices;
using RemoteConnections.Core;
using RemoteConnections.Files;

namespace RemoteConnections.Sessions;

internal static class RdpClasses
{
    /// <summary>
    /// Newest first; Available and Creatable both return the first match, so this order decides
    /// which class is preferred.
    /// </summary>
    public static readonly (string name, string id)[] Newest =
    {
        ("MsRdpClient12NotSafeForScripting", "3f859aa3-c2d4-4faa-b0e4-fd0c9c4e5e3a"),
        ("MsRdpClient11NotSafeForScripting", "1df7c823-b2d4-4b54-975a-f2ac5d7cf8b8"),
        ("MsRdpClient10NotSafeForScripting", "a0c63c30-f08d-4ab4-907c-34905d770c7d"),
        ("MsRdpClient9NotSafeForScripting", "8b918b82-7985-4c24-89df-c33ad2bbfbcd"),
    };

    /// <summary>
    /// Only a success is cached; a null result is not stored, so every call after a failure probes
    /// all classes again.
    /// </summary>
    static (string name, string id)? s_creatable;

    public static (string name, string id)? Available()
    {
        foreach (var c in Newest)
        {
            if (Registered(c.id))
            {
                return c;
            }
        }

        return null;
    }

    static bool Registered(string clsid)
    {
        // The doubled braces put the id in braces, giving CLSID\{id}\InprocServer32. Whether the
        // key exists is all that is checked.
        using var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey($@"CLSID\{{{clsid}}}\InprocServer32");
        return key is not null;
    }

    // Creatable is the strict check: a class can be registered and still fail to create.
    public static (string name, string id)? Creatable()
    {
        if (s_creatable is { } known)
        {
            return known;
        }

        foreach (var c in Newest)
        {
            if (!Registered(c.id))
            {
                continue;
            }

            try
            {
                // The instance exists only to prove it can be made and is released at once.
                Marshal.FinalReleaseComObject(Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(c.id), throwOnError: true))!);
                // The assignment both caches the class and returns it.
                return s_creatable = c;
            }
            catch (COMException)
            {
                // The in-process server is registered but won't load; try the next one.
                continue;
            }
        }

        return null;
    }
}

/// <summary>Builds the view a connection's kind has on a tab.</summary>
public static class SessionViews
{
    static readonly object s_lock = new();
    /// <summary>
    /// Ssh and Telnet share the terminal view, the three file kinds share the file view, and Rdp
    /// has no entry.
    /// </summary>
    static readonly Dictionary<ConnectionType, Func<ISessionTab, ISessionView>> s_views = new()
    {
        [ConnectionType.Ssh] = tab => new Terminal.TerminalSessionView(tab),
        [ConnectionType.Telnet] = tab => new Terminal.TerminalSessionView(tab),
        [ConnectionType.Vnc] = tab => new ScreenSharing.VncSessionView(tab),
        [ConnectionType.Sftp] = tab => new FileSessionView(tab),
        [ConnectionType.Scp] = tab => new FileSessionView(tab),
        [ConnectionType.Ftp] = tab => new FileSessionView(tab),
    };

    /// <summary>Adds a kind's view, or replaces a built-in kind's view.</summary>
    public static void Register(ConnectionType type, Func<ISessionTab, ISessionView> create)
    {
        // Only Register adds entries, so this rejection keeps Rdp out of the table for good; Has
        // and Find always report it absent.
        if (type == ConnectionType.Rdp)
        {
            throw new ArgumentException("Remote desktop sessions have their own tab.", nameof(type));
        }

        lock (s_lock)
        {
            // The indexer overwrites, so the latest registration for a kind wins.
            s_views[type] = create;
        }
    }

    /// <summary>Drops a registration.</summary>
    internal static void Unregister(ConnectionType type)
    {
        lock (s_lock)
        {
            // Removing a kind that isn't there does nothing. Removing a built-in kind leaves it
            // without a view until it is registered again.
            s_views.Remove(type);
        }
    }

    public static bool Has(ConnectionType type)
    {
        lock (s_lock)
        {
            return s_views.ContainsKey(type);
        }
    }

    internal static Func<ISessionTab, ISessionView>? Find(ConnectionType type)
    {
        lock (s_lock)
        {
            // Null when the kind has no entry.
            return s_views.GetValueOrDefault(type);
        }
    }
}
