namespace RemoteConnections.Core.Terminal;

/// <summary>The client side of Telnet (RFC 854 plus TERMINAL-TYPE and NAWS): strips the command
/// sequences out of what arrives and produces the negotiation replies. Stateful across reads, a
/// command can be split anywhere by the peer; it does no I/O of its own.</summary>
public sealed class TelnetProtocol {
  public const byte Iac = 255, Dont = 254, Do = 253, Wont = 252, Will = 251, Sb = 250, Se = 240;
  public const byte Echo = 1, SuppressGoAhead = 3, TerminalType = 24, WindowSize = 31;

  private enum State { Text, Command, Option, Sub, SubCommand }

  private State _state = State.Text;
  private byte _verb;
  private readonly List<byte> _sub = [];

  /// <summary>True once NAWS was agreed on (DO NAWS answered): sizes must follow (RFC 1073).</summary>
  public bool SendsWindowSize { get; private set; }

  /// <summary>Strips the command sequences out of what arrived, returning the text the terminal
  /// shows and the replies to send back: the peer may echo and suppress go-ahead, the client
  /// agrees to suppress go-ahead, to send its terminal type (xterm) and its window size
  /// (<see cref="WindowSizeMessage"/>), anything else is refused.</summary>
  public (byte[] Text, byte[] Replies) Consume(ReadOnlySpan<byte> input, int columns, int rows) {
    var text = new List<byte>(input.Length);
    var replies = new List<byte>();
    foreach (byte b in input) {
      switch (_state) {
        case State.Text:
          if (b == Iac) _state = State.Command;
          else text.Add(b);
          break;
        case State.Command:
          switch (b) {
            // IAC IAC in the text stands for one data byte of value 255.
            case Iac: text.Add(Iac); _state = State.Text; break;    // escaped 255
            case Will or Wont or Do or Dont: _verb = b; _state = State.Option; break;
            case Sb: _sub.Clear(); _state = State.Sub; break;
            // Any other byte after IAC ends the command, including SE outside a suboption.
            default: _state = State.Text; break;                    // a two-byte command: ignored
          }
          break;
        case State.Option:
          // WONT and DONT need no reply.
          _state = State.Text;
          if (_verb == Do) {
            // Every DO is answered, even for an option already agreed; a peer that repeats DO gets
            // repeated replies.
            if (b is SuppressGoAhead or TerminalType) replies.AddRange([Iac, Will, b]);
            else if (b == WindowSize) {
              SendsWindowSize = true;
              replies.AddRange([Iac, Will, b]);
              // The size is sent at once with the agreement, as RFC 1073 has the client report
              // after WILL NAWS.
              replies.AddRange(WindowSizeMessage(columns, rows));
            } else replies.AddRange([Iac, Wont, b]);
          }
          else if (_verb == Will) replies.AddRange([Iac, b is Echo or SuppressGoAhead ? Do : Dont, b]);
          break;
        case State.Sub:
          if (b == Iac) _state = State.SubCommand;
          else { if (_sub.Count < 256) _sub.Add(b); }               // an overlong option is cut off
          break;
        case State.SubCommand:
          if (b == Se) {
            // A TERMINAL-TYPE SEND is answered with IS xterm (RFC 1091); other suboptions
            // have no reply.
            if (_sub.Count >= 2 && _sub[0] == TerminalType && _sub[1] == 1)
              replies.AddRange([Iac, Sb, TerminalType, 0, (byte)'x', (byte)'t', (byte)'e', (byte)'r', (byte)'m', Iac, Se]);
            _state = State.Text;
          } else {                                                  // IAC IAC inside a suboption is a literal 255
            // Any byte after IAC but SE is kept as data; only IAC IAC is meant, other pairs are
            // taken literally too.
            _sub.Add(b);
            _state = State.Sub;
          }
          break;
      }
    }
    return (text.ToArray(), replies.ToArray());
  }

  /// <summary>What the bytes typed must look like on the wire: a single IAC is a command
  /// introducer in Telnet, so a literal 255 is sent twice (RFC 854), and a CR is followed
  /// by NUL. Other bytes are sent as they are.</summary>
  public static byte[] Escape(ReadOnlySpan<byte> bytes) {
    var cooked = new List<byte>(bytes.Length + 4);
    foreach (byte b in bytes) {
      cooked.Add(b);
      // A CR alone becomes CR NUL so the peer does not read it as the start of CR LF.
      if (b == Iac) cooked.Add(Iac);
      else if (b == '\r') cooked.Add(0);
    }
    return cooked.ToArray();
  }

  /// <summary>`IAC SB NAWS ‹cols› ‹rows› IAC SE`, each counted byte escaped (RFC 1073);
  /// always in range, clamped to the protocol's 16 bits.</summary>
  public static byte[] WindowSizeMessage(int columns, int rows) {
    var message = new List<byte> { Iac, Sb, WindowSize };
    foreach (int value in new[] { columns, rows }) {
      // Negative sizes become 0 and sizes past 65535 become 65535.
      int clamped = Math.Clamp(value, 0, 65535);
      foreach (byte part in new[] { (byte)(clamped >> 8), (byte)(clamped & 0xFF) }) {
        message.Add(part);
        // Each size is two bytes high first; 80 columns give 00 50, 255 gives 00 FF FF.
        if (part == Iac) message.Add(Iac);                          // a value of 255
      }
    }
    message.AddRange([Iac, Se]);
    return message.ToArray();
  }
}
