using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace RemoteConnections.Sessions;

/// <summary>
/// Gives a folder a letter of its own, so what a session shares is a drive rather than a folder.
///
/// <para>The letter is <a href="https://learn.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-definedosdevicew">Windows'
/// own mapping</a>, not a network share.</para>
///
/// <para>Each letter handed out is recorded, so <see cref="CleanUp"/> can take back what an earlier run
/// left behind.</para>
/// </summary>
public static class SharedDrive
{
    /// <summary>The letter the folder is seen at, or <c>null</c> where the system will not give one.</summary>
    public static string? Acquire(string folder)
    {
        // Null for a blank or missing folder, the same as when no letter is free.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return null;
        }

        // Full path so different spellings of one folder share one mapping.
        var target = Path.GetFullPath(folder);

        lock (s_mapped)
        {
            if (s_mapped.TryGetValue(target, out var held))
            {
                // A folder already mapped is shared: the count goes up and the same letter is
                // returned.
                s_mapped[target] = (held.letter, held.count + 1);
                return held.letter;
            }

            // Not broadcast, so other applications aren't told of the change.
            foreach (var letter in "SRQPONMLKJIHGFEDTUVWXYZ")
            {
                var name = letter + ":";

                // A letter is skipped if it has a device link or a drive root is visible at it.
                if (!Exists(name) && DefineDosDevice(DDD_NO_BROADCAST_SYSTEM, name, target))
                {
                    s_mapped[target] = (name, 1);
                    // Recorded on disk right away, so a crash still leaves a trace for CleanUp.
                    Remember(name, target);
                    return name;
                }
            }
        }

        return null;
    }

    /// <summary>Gives the letter back once no link the process still wants is using it.</summary>
    public static void Release(string? letter)
    {
        if (letter is null)
        {
            return;
        }

        lock (s_mapped)
        {
            // Copied first because entries are changed or removed while looping.
            foreach (var (folder, held) in s_mapped.ToList())
            {
                if (!held.letter.Equals(letter, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Other holders remain: only the count drops and the letter stays.
                if (held.count > 1)
                {
                    s_mapped[folder] = (held.letter, held.count - 1);
                    continue;
                }

                s_mapped.Remove(folder);
                Remove(held.letter, folder);
            }
        }
    }

    /// <summary>
    /// Takes back every recorded mapping that still points where it was made to. The file holding the record goes too.
    /// </summary>
    public static void CleanUp()
    {
        foreach (var (letter, folder) in Remembered())
        {
            var target = Target(letter);

            // Only our own; anything the letter was given to since is left alone.
            if (target is not null && target.EndsWith(folder, StringComparison.OrdinalIgnoreCase))
            {
                Remove(letter, folder);
            }
        }

        // The record goes even for entries left in place, since those letters now belong to
        // something else.
        File.Delete(StateFile);
    }

    /// <summary>Where the letter points, or <c>null</c> while it has none.</summary>
    public static string? Target(string letter)
    {
        var buffer = new StringBuilder(1024);
        // Zero means the letter has no definition, or its target didn't fit in the buffer.
        return QueryDosDevice(letter, buffer, buffer.Capacity) > 0 ? buffer.ToString() : null;
    }

    static bool Exists(string letter) => Target(letter) is not null || Directory.Exists(letter + "\\");

    /// <summary>Removes one letter's link.</summary>
    static void Remove(string letter, string? folder)
    {
        DefineDosDevice(DDD_REMOVE_DEFINITION | DDD_NO_BROADCAST_SYSTEM, letter, null);
        Forget(letter);
    }

    /// <summary>The record of handed-out letters, in the settings folder.</summary>
    static string StateFile => Path.Combine(Foundation.AppInfo.SettingsFolder, "shared-drive.txt");

    /// <summary>Each letter handed out, paired with the folder it shows.</summary>
    static List<(string letter, string folder)> Remembered()
    {
        try
        {
            return File.Exists(StateFile)
                 ? File.ReadAllLines(StateFile)
                       .Select(line => line.Split('|', 2))
                       .Where(p => p.Length
                                   == 2)
                       .Select(p => (p[0], p[1]))
                       .ToList()
                 : [];
        }
        catch (IOException)
        {
            // Only the recovery of an earlier run is lost; this one still hands out and takes back its own letters.
            return [];
        }
    }

    static void Remember(string letter, string folder)
    {
        try
        {
            Directory.CreateDirectory(Foundation.AppInfo.SettingsFolder);
            File.AppendAllLines(StateFile, [letter + "|" + folder]);
        }
        catch (IOException)
        {
            // The sharing works without the record of it; only a crash in between loses track of it.
        }
    }

    static void Forget(string letter)
    {
        try
        {
            var keep = Remembered().Where(r => !r.letter.Equals(letter, StringComparison.OrdinalIgnoreCase))
                                   .Select(r => r.letter + "|" + r.folder)
                                   .ToList();

            // An empty record removes the file instead of leaving a blank one.
            if (keep.Count == 0)
            {
                File.Delete(StateFile);
            }
            else
            {
                File.WriteAllLines(StateFile, keep);
            }
        }
        catch (IOException)
        {
            // A stale record only costs some work the next time cleaning up runs.
        }
    }

    /// <summary>Folder to its letter and how many hold it.</summary>
    static readonly Dictionary<string, (string letter, int count)> s_mapped = new(StringComparer.OrdinalIgnoreCase);

    const uint DDD_REMOVE_DEFINITION = 0x2, DDD_NO_BROADCAST_SYSTEM = 0x8;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool DefineDosDevice(uint flags, string deviceName, string? targetPath);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint QueryDosDevice(string deviceName, StringBuilder target, int max);
}
