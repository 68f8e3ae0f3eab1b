using System.Text;

namespace RemoteConnections.Core.Terminal;

/// <summary>What is typed into a terminal: text, a key that needs an escape sequence, or a paste.
/// It turns into bytes only by the modes of the screen it lands on, so one keystroke typed into
/// several sessions reads right in each.</summary>
public abstract record TerminalInput
{
    private TerminalInput() { }

    /// <summary>Characters typed, control characters included, sent as they are.</summary>
    public sealed record Typed(string Text) : TerminalInput;

    /// <summary>A key sent by xterm rules, with the modifiers held.</summary>
    public sealed record Pressed(TerminalKey Key, KeyModifiers Modifiers = KeyModifiers.None) : TerminalInput;

    /// <summary>Text from the clipboard, its line breaks already CR; see <see cref="PasteClipboard"/>.</summary>
    public sealed record Pasted(string Text, int Lines) : TerminalInput;

    /// <summary>What the clipboard holds as a paste: every line break a CR, as Enter sends it,
    /// and the number of lines (a final line break starts no new one).</summary>
    public static Pasted PasteClipboard(string text)
    {
        string pasted = text.ReplaceLineEndings("\r");
        int lines = pasted.Length == 0 ? 0 : pasted.Count(c => c == '\r') + (pasted.EndsWith('\r') ? 0 : 1);
        return new Pasted(pasted, lines);
    }

    /// <summary>The bytes for the host under the screen's modes: application cursor keys,
    /// bracketed paste and new-line mode.</summary>
    public byte[] ToBytes(TerminalScreen screen) => Encoding.UTF8.GetBytes(this switch
    {
        Typed typed => typed.Text,
        Pasted pasted when screen.BracketedPaste => "\e[200~" + pasted.Text + "\e[201~",
        Pasted pasted => pasted.Text,
        Pressed pressed => Sequence(pressed.Key, pressed.Modifiers, screen),
        _ => "",
    });

    private static string Sequence(TerminalKey key, KeyModifiers modifiers, TerminalScreen screen)
    {
        // xterm's modifier parameter: 1 plus the modifier bits, so Shift is 2 and Control 5.
        int parameter = 1 + (int)modifiers;
        string alt = modifiers.HasFlag(KeyModifiers.Alt) ? "\e" : "";
        switch (key)
        {
            case TerminalKey.Up or TerminalKey.Down or TerminalKey.Right or TerminalKey.Left or TerminalKey.Home or TerminalKey.End:
                char final = "ABCDHF"[key switch
                {
                    TerminalKey.Up => 0, TerminalKey.Down => 1, TerminalKey.Right => 2,
                    TerminalKey.Left => 3, TerminalKey.Home => 4, _ => 5,
                }];
                if (modifiers != KeyModifiers.None) return $"\e[1;{parameter}{final}";
                return (screen.ApplicationCursorKeys ? "\eO" : "\e[") + final;
            case >= TerminalKey.F1 and <= TerminalKey.F4:
                char function = (char)('P' + (key - TerminalKey.F1));
                return modifiers == KeyModifiers.None ? $"\eO{function}" : $"\e[1;{parameter}{function}";
            case TerminalKey.Insert or TerminalKey.Delete or TerminalKey.PageUp or TerminalKey.PageDown
                or >= TerminalKey.F5 and <= TerminalKey.F12:
                int code = key switch
                {
                    TerminalKey.Insert => 2, TerminalKey.Delete => 3, TerminalKey.PageUp => 5, TerminalKey.PageDown => 6,
                    TerminalKey.F5 => 15, TerminalKey.F6 => 17, TerminalKey.F7 => 18, TerminalKey.F8 => 19,
                    TerminalKey.F9 => 20, TerminalKey.F10 => 21, TerminalKey.F11 => 23, _ => 24,
                };
                return modifiers == KeyModifiers.None ? $"\e[{code}~" : $"\e[{code};{parameter}~";
            case TerminalKey.Enter:
                return alt + (screen.NewLineMode ? "\r\n" : "\r");
            case TerminalKey.Backspace:
                return alt + (modifiers.HasFlag(KeyModifiers.Control) ? "\b" : "\x7f");
            case TerminalKey.Tab:
                return modifiers.HasFlag(KeyModifiers.Shift) ? "\e[Z" : alt + "\t";
            default:
                return alt + "\e";
        }
    }
}
