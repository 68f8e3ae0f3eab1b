using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RemoteConnections.Core;
using RemoteConnections.Direct;
using RemoteConnections.Files;
using WinForms = System.Windows.Forms;

namespace RemoteConnections.Foundation;

/// <summary>One page of the settings: its name in the left list and how its content is built.</summary>
/// <param name="Build">How to build the page.</param>
/// <param name="FillsPage">Whether the page provides its own scrolling surface rather than scrolling as a whole.</param>
/// <param name="Tools">What the page offers while shown.</param>
/// <param name="GlyphFont">The font of the icon, where it comes from a symbol font.</param>
/// <param name="Attention">A badge for the page's entry, or null.</param>
public sealed record SettingsPage(string Id, string Title, string Glyph, Func<FrameworkElement> Build,
    bool FillsPage = false, Func<FrameworkElement>? Tools = null, FontFamily? GlyphFont = null, string? Attention = null);
