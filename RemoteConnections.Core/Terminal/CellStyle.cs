/*
 * Each style owns its own bit, so any mix fits in one ushort value, and None means no style is
 * set.
 */
namespace RemoteConnections.Core.Terminal;

/// <summary>Per-cell attributes, SGR 1;2;3;4;7;8;9.</summary>
[Flags]
public enum CellStyle : ushort
{
    None = 0,
    Bold = 1 << 0,
    Dim = 1 << 1,
    Italic = 1 << 2,
    Underline = 1 << 3,
    Inverse = 1 << 4,
    Hidden = 1 << 5,
    Strike = 1 << 6,
}
