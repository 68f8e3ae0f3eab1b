using RemoteConnections.Core;
using RemoteConnections.Direct;
using RemoteConnections.Foundation;
using RemoteConnections.Platform;
using GlobalStrings = RemoteConnections.Resources.Strings;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace RemoteConnections.Settings;

/// <summary>The About tab, and the address lines make up most of it.</summary>
internal sealed partial class SettingsPages
{
    // A link line that opens its address in the browser.
    internal static Grid Link(string title, string url) => SettingsParts.LinkLine(title,
        () => Browser.Open(url),
        url,
        true,
        null,
        true);
}
