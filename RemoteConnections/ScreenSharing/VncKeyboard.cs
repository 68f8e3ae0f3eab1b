namespace RemoteConnections.ScreenSharing;

using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;
using RemoteConnections.Vnc;

/// <summary>Turns local keys into X keysyms and characters for the remote server.</summary>
internal static class VncKeyboard
{
    /// <summary>
    /// Accents mapped to the combining mark they put over the letter that follows them.
    /// </summary>
    private static readonly Dictionary<string, char> Combining = new(StringComparer.Ordinal)
    {
        ["`"] = '\u0300', ["\u00b4"] = '\u0301', ["'"] = '\u0301', ["^"] = '\u0302',
        ["~"] = '\u0303', ["\u00af"] = '\u0304', ["\u02d8"] = '\u0306', ["\u02d9"] = '\u0307',
        ["\u00a8"] = '\u0308', ["\""] = '\u0308', ["\u00b0"] = '\u030a', ["\u02da"] = '\u030a',
        ["\u02dd"] = '\u030b', ["\u02c7"] = '\u030c', ["\u00b8"] = '\u0327', ["\u02db"] = '\u0328'
    };

#pragma warning disable SYSLIB1054 // P/Invoke marshalling, in step with the rest of the shell
    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint threadId);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKeyEx(uint code, uint mapType, nint layout);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint virtualKey, uint scanCode, byte[] keyState,
                                          [Out] char[] buffer, int bufferSize, uint flags, nint layout);

    private const int VK_SHIFT = 0x10;
    private const int VK_CONTROL = 0x11;
    private const int VK_MENU = 0x12;
    private const int VK_LSHIFT = 0xA0;
    private const int VK_LCONTROL = 0xA2;
    private const int VK_RMENU = 0xA5;
    private const uint MAPVK_VK_TO_VSC = 0;

    /// <summary>
    /// The key WPF actually identifies. Alt combinations arrive as SystemKey, and some keys are
    /// reported under IME or dead-key codes.
    /// </summary>
    public static Key RealKey(KeyEventArgs e)
    {
        return e.Key switch
        {
            Key.System => e.SystemKey,
            Key.ImeProcessed => e.ImeProcessedKey,
            Key.DeadCharProcessed => e.DeadCharProcessedKey,
            _ => e.Key
        };
    }

    /// <summary>The X keysym for a modifier key, honouring the server's own mapping for Option and
    /// Command on Apple machines. Null when the key is not a modifier.</summary>
    public static uint? Modifier(Key key, bool appleServer)
    {
        return key switch
        {
            Key.LeftShift => 0xFFE1u,
            Key.RightShift => 0xFFE2u,
            Key.LeftCtrl => 0xFFE3u,
            Key.RightCtrl => 0xFFE4u,
            Key.LeftAlt => Keysyms.Option(false, appleServer),
            Key.RightAlt => Keysyms.Option(true, appleServer),
            Key.LWin => Keysyms.Command(false, appleServer),
            Key.RWin => Keysyms.Command(true, appleServer),
            Key.Capital => 0xFFE5u,
            _ => null
        };
    }

    /// <summary>
    /// Control and navigation keys whose X keysym is fixed, independent of the layout. Null for
    /// every other key.
    /// </summary>
    public static uint? Special(Key key)
    {
        return key switch
        {
            Key.Back => 0xFF08u,
            Key.Tab => 0xFF09u,
            Key.Clear => 0xFF0Bu,
            Key.Enter => 0xFF0Du,
            Key.Pause => 0xFF13u,
            Key.Escape => 0xFF1Bu,
            Key.Space => 0x20u,
            Key.PageUp => 0xFF55u,
            Key.PageDown => 0xFF56u,
            Key.End => 0xFF57u,
            Key.Home => 0xFF50u,
            Key.Left => 0xFF51u,
            Key.Up => 0xFF52u,
            Key.Right => 0xFF53u,
            Key.Down => 0xFF54u,
            Key.PrintScreen => 0xFF61u,
            Key.Insert => 0xFF63u,
            Key.Delete => 0xFFFFu,
            Key.Apps => 0xFF67u,
            Key.NumLock => 0xFF7Fu,
            Key.Scroll => 0xFF14u,

            >= Key.NumPad0 and <= Key.NumPad9 => 0xFFB0u + (uint)(key - Key.NumPad0),
            Key.Multiply => 0xFFAAu,
            Key.Add => 0xFFABu,
            Key.Separator => 0xFFACu,
            Key.Subtract => 0xFFADu,
            Key.Decimal => 0xFFAEu,
            Key.Divide => 0xFFAFu,

            >= Key.F1 and <= Key.F24 => 0xFFBEu + (uint)(key - Key.F1),

            _ => null
        };
    }

    /// <summary>
    /// The character this key produces in the given layout, or the current one when none is given.
    /// Null for keys that do not produce a character at all. A dead key yields its character with
    /// <c>Dead</c> set.
    /// </summary>
    public static (string Text, bool Dead)? Character(Key key, bool shift, bool altGr, nint layout = 0)
    {
        var virtualKey = KeyInterop.VirtualKeyFromKey(key);
        if (virtualKey == 0)
        {
            return null;
        }

        // Zero asks for the layout of the calling thread.
        layout = layout != 0 ? layout : GetKeyboardLayout(0);
        // Only the modifiers set below count as held; the real keyboard state is ignored, so Caps
        // Lock and held keys do not leak in.
        var state = new byte[256];
        if (shift)
        {
            // Both the generic and the left-hand code are set, so layouts that check either see
            // Shift down.
            state[VK_SHIFT] = state[VK_LSHIFT] = 0x80;
        }

        if (altGr)
        {
            // AltGr is reported as Control plus Alt.
            state[VK_CONTROL] = state[VK_LCONTROL] = state[VK_MENU] = state[VK_RMENU] = 0x80;
        }

        var scan = MapVirtualKeyEx((uint)virtualKey, MAPVK_VK_TO_VSC, layout);
        var buffer = new char[8];

        // Flag 0x4 keeps the call from changing the keyboard's dead-key state, so probing a key
        // does not disturb later typing.
        int count = ToUnicodeEx((uint)virtualKey, scan, state, buffer, buffer.Length, 0x4, layout);
        if (count == 0)
        {
            // Zero characters means the key produces no text in this layout.
            return null;
        }

        // A negative count marks a dead key; its spacing form is in the first slot.
        if (count < 0)
        {
            return (buffer[0].ToString(), true);
        }

        return (new string(buffer, 0, count), false);
    }

    /// <summary>
    /// Whether a string is safe to send as-is: non-empty and free of control characters.
    /// </summary>
    public static bool Printable(string text)
    {
        // Runes are checked instead of chars, so a valid surrogate pair passes while a lone
        // surrogate fails.
        return text.Length > 0 && text.EnumerateRunes().All(r => Rune.GetUnicodeCategory(r) is not (
            UnicodeCategory.Control or UnicodeCategory.Format or
            UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or
            UnicodeCategory.Surrogate or UnicodeCategory.OtherNotAssigned));
    }

    /// <summary>
    /// The combined form when <paramref name="accent"/> composes with <paramref name="text"/>, or
    /// null when it does not. An accent followed by space is the accent itself.
    /// </summary>
    public static string Compose(string accent, string text)
    {
        // Accent then space yields the bare accent, as on a dead-key keyboard.
        if (text == " ")
        {
            return accent;
        }

        if (!Combining.TryGetValue(accent, out var mark))
        {
            return null;
        }

        // The pair only counts as composed when NFC folds it into one code point: "e" with U+0301
        // becomes "é", while "q" with U+0301 stays two and gives null.
        var combined = (text + mark).Normalize(NormalizationForm.FormC);
        return combined.EnumerateRunes().Count() == 1 ? combined : null;
    }

    /// <summary>The keyboard layout language (low word of HKL).</summary>
    public static int LayoutLanguage()
    {
        // The language is the low 16 bits of the layout handle.
        return unchecked((int)GetKeyboardLayout(0) & 0xFFFF);
    }

    /// <summary>A keysym as a short label for the indicator.</summary>
    public static string Describe(uint keysym)
    {
        // Below 0x100 a keysym is Latin-1 and shown as its character; from 0x01000000 it carries a
        // Unicode code point offset by that base; other keysyms are shown in hex.
        return keysym < 0x0100
            ? ((char)keysym).ToString()
            : (keysym >= 0x0100_0000
                ? char.ConvertFromUtf32((int)(keysym - 0x0100_0000))
                : "0x" + keysym.ToString("X4", CultureInfo.InvariantCulture));
    }
}
