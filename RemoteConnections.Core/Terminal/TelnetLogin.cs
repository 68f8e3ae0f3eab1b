using System.Text;

namespace RemoteConnections.Core.Terminal;

/// <summary>Answers the telnet peer's printed user and password prompts with the given values,
/// once each.</summary>
public sealed class TelnetLogin {
  private readonly object _lock = new();
  private string? _user, _password;
  /// <summary>
  /// Eighty characters is about one line, enough for a prompt split over two reads.
  /// </summary>
  private string _tail = "";  // the printed text so far, lower-cased, its last 80 characters

  public TelnetLogin(string user = "", string? password = null) {
    // An empty user or password counts as not given, so that prompt is never answered.
    _user = string.IsNullOrEmpty(user) ? null : user;
    _password = string.IsNullOrEmpty(password) ? null : password;
  }

  /// <summary>Drops both answers; afterwards <see cref="Answer"/> returns null.</summary>
  public void Stop() {
    lock (_lock) {
      _user = null;
      _password = null;
    }
  }

  /// <summary>The answer to what the peer printed, or null. What was printed is kept across
  /// reads, its last 80 characters, so a prompt split over two reads is still recognised;
  /// trailing whitespace after the prompt is ignored.</summary>
  public string? Answer(ReadOnlySpan<byte> printed) {
    lock (_lock) {
      // After both answers are used or dropped, no text is even kept.
      if (_user is null && _password is null) return null;
      string text = _tail + Encoding.UTF8.GetString(printed).ToLowerInvariant();
      // A prompt longer than 80 characters before its colon cannot be recognised.
      _tail = text.Length > 80 ? text[^80..] : text;
      string line = _tail.Trim();

      string? password = _password;
      // Password is checked first, so "user password:" is taken as a password prompt, not a user
      // one. Answering it drops both answers.
      if (password is not null && line.EndsWith("password:", StringComparison.Ordinal)) {
        _user = _password = null;
        return password;
      }
      string? user = _user;
      if (user is not null && UserQuestions.Any(q => line.EndsWith(q, StringComparison.Ordinal))) {
        _user = null;
        // The tail is cleared so the same login prompt cannot still match and the password prompt
        // is judged on fresh text.
        _tail = "";
        return user;
      }
      return null;
    }
  }

  private static readonly string[] UserQuestions = ["login:", "username:", "user name:", "user:"];
}
