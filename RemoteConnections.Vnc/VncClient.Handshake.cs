namespace RemoteConnections.Vnc;

/// <summary>The handshake: version, security, and the screen's size and pixel format.</summary>
public sealed partial class VncClient
{
    private const int SecurityNone = 1, SecurityVnc = 2, SecurityApple = 30;

    private void Handshake(string user, string password)
    {
        // "RFB 003.008\n": twelve bytes, the version in the middle.
        var greeting = System.Text.Encoding.ASCII.GetString(Read(12));
        if (!greeting.StartsWith("RFB ", StringComparison.Ordinal) || greeting[11] != '\n'
            || !int.TryParse(greeting.AsSpan(4, 3), out int major) || !int.TryParse(greeting.AsSpan(8, 3), out int minor) || major < 3)
            throw new VncFailure(VncEndReason.Unsupported, "not a VNC server");
        ServerVersion = greeting[4..11];
        // Apple's server names itself 3.889 and speaks 3.8 with types of its own.
        IsAppleServer = ServerVersion == "003.889";
        // A later major version (RealVNC's servers say 5.0) is answered with 3.8, as RFB allows.
        int version = major > 3 || minor >= 8 ? 8 : minor == 7 ? 7 : 3;
        SendNow(System.Text.Encoding.ASCII.GetBytes($"RFB 003.00{version}\n"));

        int security;
        if (version == 3)
        {
            // 3.3: the server decides alone; zero means it refused and says why.
            security = (int)U32();
            if (security == 0) throw new VncFailure(VncEndReason.Unsupported, Text(U32()));
        }
        else
        {
            int count = U8();
            if (count == 0) throw new VncFailure(VncEndReason.Unsupported, Text(U32()));
            var offered = Read(count);
            // No password wanted is best; Apple's sign-in when a user is given or nothing else is.
            security = offered.Contains((byte)SecurityNone) ? SecurityNone
                : offered.Contains((byte)SecurityApple) && (user.Length > 0 || !offered.Contains((byte)SecurityVnc)) ? SecurityApple
                : offered.Contains((byte)SecurityVnc) ? SecurityVnc
                : throw new VncFailure(VncEndReason.Unsupported, "security " + string.Join(", ", offered));
            SendNow([(byte)security]);
        }
        SecurityType = security;

        switch (security)
        {
            case SecurityNone:
                break;
            case SecurityVnc:
                SendNow(VncCrypto.VncResponse(Read(16), password));
                break;
            case SecurityApple:
            {
                int generator = U16(), length = U16();
                var prime = Read(length);
                var serverKey = Read(length);
                if (user.Length == 0) throw new VncFailure(VncEndReason.UserRequired);
                SendNow(VncCrypto.AppleResponse((ushort)generator, prime, serverKey, user, password)
                        ?? throw new VncFailure(VncEndReason.Unsupported, "Apple key"));
                break;
            }
            default:
                throw new VncFailure(VncEndReason.Unsupported, "security " + security);
        }

        // 3.8 always answers; older versions only after a password.
        if (version == 8 || security != SecurityNone)
        {
            long result = U32();
            if (result != 0)
                throw new VncFailure(VncEndReason.SignIn, version == 8 ? Text(U32()) : null);
        }

        // ClientInit: shared, so other viewers stay connected.
        SendNow([1]);

        // ServerInit: the size, the server's pixel format (replaced below) and the name.
        int width = U16(), height = U16();
        Read(16);
        var name = Text(U32());
        if (!ScreenSizeOk(width, height)) throw new VncFailure(VncEndReason.Unsupported, "screen size");
        _width = width; _height = height;
        _screen = new byte[width * height * 4];
        Frames.Reset(width, height);
        DesktopName = name;

        // 32 bits a pixel, depth 24, little-endian true colour, red at 16, green at 8, blue at 0:
        // blue, green, red, unused in memory, as the decoders read them.
        SendNow([VncProtocol.SetPixelFormat, 0, 0, 0, 32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0]);

        var encodings = new byte[4 + 4 * Encodings.Count];
        encodings[0] = VncProtocol.SetEncodings;
        Be16(encodings.AsSpan(2), Encodings.Count);
        for (int i = 0; i < Encodings.Count; i++) Be32(encodings.AsSpan(4 + 4 * i), (uint)Encodings[i]);
        SendNow(encodings);
        RequestUpdate(false);

        lock (_sync) _ready = true;
        Connected?.Invoke(width, height, name);
    }
}
