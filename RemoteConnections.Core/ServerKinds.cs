/*
 * Chooses how a connection's tile looks. Family reduces the connection type to an icon family, and
 * Guess checks the lowercased name and host against that family's keyword lists to pick a
 * ServerKind. Colors, Symbol and Tile then turn the kind and the theme into a light/dark colour
 * pair, an SVG path and a background gradient. The keyword checks run in a fixed order and the
 * first hit wins, so moving a check changes results. The symbol paths are constant strings except
 * the gear pair, which Gear builds once when the class is initialised.
 */
namespace RemoteConnections.Core;

/// <summary>
/// Colour with components from 0 to 1; R8/G8/B8 give the byte values.
/// </summary>
public readonly record struct Rgb(double R, double G, double B)
{
	/// <summary>
	/// Math.Round rounds halves to even before the cast: the accent's 0.56 gives 142.8 and so 143,
	/// and 0.5 gives 127.5 and so 128.
	/// </summary>
	public byte R8 => (byte)Math.Round(R * 255);
	public byte G8 => (byte)Math.Round(G * 255);
	public byte B8 => (byte)Math.Round(B * 255);
}

/// <summary>
/// Guesses a server's kind from its name and host, and maps it to the colours and
/// the symbol of its tile.
/// </summary>
public static class ServerKinds
{
	/// <summary>Default accent colour.</summary>
	public static readonly Rgb Accent = new(0.05, 0.56, 0.62);

	/// <summary>
	/// Icon family by connection type: file transfer, screen sharing (VNC),
	/// terminal, or remote desktop.
	/// </summary>
	public static IconFamily Family(ConnectionType type) =>
		ConnectionTypes.IsFileTransfer(type) ? IconFamily.FileTransfer
			: type == ConnectionType.Vnc ? IconFamily.ScreenSharing
			: ConnectionTypes.IsTerminal(type) ? IconFamily.Terminal
			: IconFamily.RemoteDesktop;

	/// <summary>
	/// The type is reduced to its icon family, and the family alone decides which keyword lists
	/// apply.
	/// </summary>
	public static ServerKind Guess(string name, string host, ConnectionType type = ConnectionType.Rdp) =>
		Guess(name, host, Family(type));

	/// <summary>
	/// By icon family: terminal hosts, screen-sharing Macs and RDP servers are each
	/// guessed from their own vocabulary.
	/// </summary>
	public static ServerKind Guess(string name, string host, IconFamily family)
	{
		// Name and host are joined with a space and lowercased invariantly, so every keyword below
		// is written in lowercase and can match in either field.
		var n = (name + " " + host).ToLowerInvariant();
		switch (family)
		{
			case IconFamily.FileTransfer:
				return ServerKind.Transfer;
			// For screen-sharing hosts "mini" wins over the desktop words, and anything else is
			// taken to be a laptop.
			case IconFamily.ScreenSharing:
				if (Has(n, "mini")) return ServerKind.MacMini;
				if (Has(n, "imac", "studio", "macpro", "-pc-")) return ServerKind.Desktop;
				return ServerKind.Laptop;
			// Terminal hosts check network gear first, so "core-sw-vmh" is Network, not
			// Hypervisor; the build and mail words come after.
			case IconFamily.Terminal:
				if (Has(n, "switch", "firewall", "router", "-sw-")) return ServerKind.Network;
				if (Has(n, "esx", "vmh", "hyperv", "hyper-v", "proxmox", "pve", "vcenter")) return ServerKind.Hypervisor;
				if (Has(n, "build", "runner")) return ServerKind.Build;
				if (Has(n, "smtp", "relay", "mail")) return ServerKind.Management;
				return ServerKind.Terminal;
			default:
				break;
		}

		// Remote-desktop and any other family reach this point. Splitting on spaces, hyphens,
		// underscores, dots and brackets gives words for the prefix checks, while Has still
		// matches anywhere in the joined text.
		var words = n.Split([' ', '-', '_', '.', '(', ')'], StringSplitOptions.RemoveEmptyEntries);

		// "dc" is a word prefix, so "srv-dc01" is a domain controller while "adc01" is not. It is
		// checked first, so "fs-dc01" is a domain controller too.
		if (HasWord(words, "dc")) return ServerKind.DomainController;
		// "sql-backup" is Backup because this check runs before the database one.
		if (Has(n, "backup", "bkp", "veeam", "tape")) return ServerKind.Backup;
		if (Has(n, "storage") || HasWord(words, "nas", "san")) return ServerKind.Storage;
		if (HasWord(words, "file", "fs")) return ServerKind.File;
		// These are plain substring tests, so "db" also matches inside a longer word such as
		// "mydb01".
		if (Has(n, "sap", "sql", "oracle", "postgres", "mongo", "db")) return ServerKind.Database;
		if (Has(n, "print", "prt")) return ServerKind.Print;
		if (Has(n, "build", "runner", "jenkins", "cicd")) return ServerKind.Build;
		if (Has(n, "management", "mgmt", "admin", "monitor") || HasWord(words, "ca")) return ServerKind.Management;
		// "ts" is a word prefix, so "ts01" is a session host; "terminal" and "citrix" may appear
		// anywhere in the text.
		if (HasWord(words, "rds", "ts", "ctx", "avd") || Has(n, "terminal", "citrix")) return ServerKind.Session;
		// Desktop is the last check before the default. Because "pc" matches inside any word, it
		// only decides the kind when no earlier list matched.
		if (Has(n, "client", "desktop", "laptop", "workstation", "pc", "w10", "w11")) return ServerKind.Desktop;
		return ServerKind.Server;
	}

	/// <summary>
	/// Each kind maps to a light and a dark colour. Desktop, Laptop and MacMini share the same blue
	/// pair, and Server shares its teal pair with the fallback for unknown values.
	/// </summary>
	public static (Rgb Light, Rgb Dark) Colors(ServerKind kind) => kind switch
	{
		ServerKind.DomainController => (new Rgb(0.98, 0.72, 0.24), new Rgb(0.93, 0.50, 0.10)), // yellow (key)
		ServerKind.File => (new Rgb(0.36, 0.68, 1.00), new Rgb(0.13, 0.45, 0.93)),       // blue (folder)
		ServerKind.Storage => (new Rgb(0.55, 0.62, 0.72), new Rgb(0.36, 0.42, 0.52)),       // grey-blue (drive)
		ServerKind.Backup => (new Rgb(0.42, 0.84, 0.48), new Rgb(0.16, 0.62, 0.30)),       // green (clock)
		ServerKind.Database => (new Rgb(0.69, 0.55, 1.00), new Rgb(0.45, 0.27, 0.91)),       // purple (stack)
		ServerKind.Print => (new Rgb(0.98, 0.50, 0.62), new Rgb(0.88, 0.24, 0.40)),       // red (printer)
		ServerKind.Build => (new Rgb(1.00, 0.58, 0.40), new Rgb(0.90, 0.33, 0.20)),       // orange (hammer)
		ServerKind.Management => (new Rgb(0.60, 0.64, 0.70), new Rgb(0.40, 0.43, 0.50)),       // steel (gear)
		ServerKind.Session => (new Rgb(0.40, 0.80, 0.95), new Rgb(0.12, 0.55, 0.80)),       // cyan (two windows)
		ServerKind.Desktop => (new Rgb(0.45, 0.58, 1.00), new Rgb(0.25, 0.33, 0.88)),       // blue (monitor)
		ServerKind.Terminal => (new Rgb(0.58, 0.63, 0.72), new Rgb(0.38, 0.43, 0.53)),       // grey (terminal)
		ServerKind.Network => (new Rgb(0.30, 0.74, 0.56), new Rgb(0.10, 0.52, 0.38)),       // sea-green (network)
		ServerKind.Hypervisor => (new Rgb(0.55, 0.66, 0.98), new Rgb(0.30, 0.40, 0.85)),       // lavender (stack of layers)
		ServerKind.Laptop => (new Rgb(0.45, 0.58, 1.00), new Rgb(0.25, 0.33, 0.88)),       // blue (desktop blue, laptop shape)
		ServerKind.MacMini => (new Rgb(0.45, 0.58, 1.00), new Rgb(0.25, 0.33, 0.88)),       // blue
		ServerKind.Transfer => (new Rgb(1.00, 0.70, 0.28), new Rgb(0.93, 0.48, 0.10)),       // orange (arrows — transfer)
		ServerKind.Server => (new Rgb(0.25, 0.78, 0.80), new Rgb(0.05, 0.53, 0.59)),       // teal (rack)
		_ => (new Rgb(0.25, 0.78, 0.80), new Rgb(0.05, 0.53, 0.59)),                     // fallback (rack)
	};

	/// <summary>Tile background gradient for the light or the dark theme.</summary>
	public static (Rgb Top, Rgb Bottom) Tile(bool dark) => dark
		? (new Rgb(0.24, 0.25, 0.27), new Rgb(0.13, 0.14, 0.16))
		: (new Rgb(0.99, 0.98, 0.965), new Rgb(0.93, 0.918, 0.89));

	/// <summary>
	/// Each kind maps to one of the path constants below. Gears is the only generated path, and
	/// unknown values draw the rack, like Server.
	/// </summary>
	public static string Symbol(ServerKind kind) => kind switch
	{
		ServerKind.DomainController => PersonWithKey,
		ServerKind.File => Folder,
		ServerKind.Storage => Drive,
		ServerKind.Backup => ClockWithArrow,
		ServerKind.Database => Cylinder,
		ServerKind.Print => Printer,
		ServerKind.Build => Hammer,
		ServerKind.Management => Gears,
		ServerKind.Session => TwoWindows,
		ServerKind.Desktop => Monitor,
		ServerKind.Terminal => Terminal,
		ServerKind.Network => Network,
		ServerKind.Hypervisor => Stack,
		ServerKind.Laptop => Laptop,
		ServerKind.MacMini => MacMini,
		ServerKind.Transfer => ArrowsUpDown,
		ServerKind.Server => Rack,
		_ => Rack,
	};

	/// <summary>
	/// SVG path of a gear with the given number of teeth and a round hole in the middle.
	/// </summary>
	internal static string Gear(double cx, double cy, double outer, double inner, int teeth, double hole)
	{
		var path = new System.Text.StringBuilder();
		// Each tooth spans one step of the circle: with 8 teeth the step is π/4, or 45 degrees.
		var step = 2 * Math.PI / teeth;

		for (var i = 0; i < teeth; i++)
		{
			// Subtracting π/2 puts the first tooth at the top, since SVG y grows downward and
			// sin(−π/2) = −1 places the point above the centre.
			var angle = i * step - Math.PI / 2;
			// Each tooth has four points: up the flank to the outer radius, across a top 0.34 step
			// wide, then back down. The root between teeth is 0.40 step wide, running from +0.30
			// to the next tooth's −0.30.
			foreach (var (radius, a) in new[]
			{
				(inner, angle - step * 0.30), (outer, angle - step * 0.17),
				(outer, angle + step * 0.17), (inner, angle + step * 0.30),
			})
			{
				// The first point opens the outline with a move and every later point is a line;
				// the Z below closes the ring back to the first point.
				path.Append(path.Length == 0 ? 'M' : 'L');
				path.Append(Number(cx + radius * Math.Cos(a))).Append(',').Append(Number(cy + radius * Math.Sin(a))).Append(' ');
			}
		}

		path.Append("Z ");
		// Hole by non-zero winding: a circle drawn in the other direction.
		path.Append($"M{Number(cx + hole)},{Number(cy)} A{Number(hole)},{Number(hole)} 0 1 0 {Number(cx - hole)},{Number(cy)} ");
		// Two half-circle arcs are needed because an SVG arc whose end equals its start draws
		// nothing.
		path.Append($"A{Number(hole)},{Number(hole)} 0 1 0 {Number(cx + hole)},{Number(cy)} Z");
		return path.ToString();
	}

	/// <summary>
	/// Rounding to three decimals keeps the path short. The invariant culture writes a dot as the
	/// decimal separator, because a comma would be read as the separator between coordinates.
	/// </summary>
	private static string Number(double value) => Math.Round(value, 3).ToString(System.Globalization.CultureInfo.InvariantCulture);

	/// <summary>Two gears: a larger one and a smaller one below right.</summary>
	private static readonly string Gears = Gear(9, 9.5, 7, 5.4, 8, 2.2) + " " + Gear(18, 17.5, 4.6, 3.5, 6, 1.4);

	private const string PersonWithKey = "M13,7.5 A4,4 0 1 1 5,7.5 A4,4 0 1 1 13,7.5 Z M1.5,21 V20 C1.5,16.1 4.9,13.5 9,13.5 C10.5,13.5 11.9,13.85 13.1,14.5 C12.35,15.5 12,16.7 12,18 C12,19.15 12.3,20.2 12.85,21 Z M21.1,14 A3.6,3.6 0 1 1 13.9,14 A3.6,3.6 0 1 1 21.1,14 Z M18.8,14 A1.3,1.3 0 1 0 16.2,14 A1.3,1.3 0 1 0 18.8,14 Z M16.6,17.49 A3.6,3.6 0 0 0 18.4,17.49 V23 H16.6 Z M18.4,19.6 H20.4 V20.9 H18.4 Z M18.4,21.7 H20.4 V23 H18.4 Z";
	private const string Folder = "M2,6 A2,2 0 0 1 4,4 H9 L11,6 H20 A2,2 0 0 1 22,8 V18 A2,2 0 0 1 20,20 H4 A2,2 0 0 1 2,18 Z";
	private const string Drive = "M5,5 H19 A3,3 0 0 1 22,8 V16 A3,3 0 0 1 19,19 H5 A3,3 0 0 1 2,16 V8 A3,3 0 0 1 5,5 Z M3.6,11.4 H20.4 V12.6 H3.6 Z M18.6,15.6 A1.1,1.1 0 1 0 16.4,15.6 A1.1,1.1 0 1 0 18.6,15.6 Z";
	private const string ClockWithArrow = "M3.543,8.922 A9,9 0 1 1 7.5,19.794 L8.5,18.062 A7,7 0 1 0 5.422,9.606 Z M1.851,8.306 L7.114,10.222 L3.251,12.647 Z M11,7 H13 V11.4 L15.9,13.1 L14.9,14.8 L11,12.5 Z"; // clock with arrow
	private const string Cylinder = "M4,6.5 A8,3 0 1 1 20,6.5 A8,3 0 1 1 4,6.5 Z M4,7.7 A8,3 0 0 0 20,7.7 V11.7 A8,3 0 0 1 4,11.7 Z M4,12.9 A8,3 0 0 0 20,12.9 V17 A8,3 0 0 1 4,17 Z"; // DB
	private const string Printer = "M6.5,3 H17.5 V7 H6.5 Z M4,8 H20 A2,2 0 0 1 22,10 V15 A2,2 0 0 1 20,17 H4 A2,2 0 0 1 2,15 V10 A2,2 0 0 1 4,8 Z M19.4,10.6 A0.9,0.9 0 1 0 17.6,10.6 A0.9,0.9 0 1 0 19.4,10.6 Z M5,13.2 H19 V14.4 H5 Z M6.5,18 H17.5 V21.5 H6.5 Z"; // printer
	private const string Hammer = "M11.379,3.136 L19.864,11.621 L17.036,14.45 L8.55,5.964 Z M11.944,9.359 L13.641,11.056 L5.156,19.541 A1.2,1.2 0 0 1 3.459,17.844 Z";
	private const string TwoWindows = "M8,3 H20 A2,2 0 0 1 22,5 V13 A2,2 0 0 1 20,15 H18 V13 H20 V5 H8 V8 H6 V5 A2,2 0 0 1 8,3 Z M4,8 H16 A2,2 0 0 1 18,10 V18 A2,2 0 0 1 16,20 H4 A2,2 0 0 1 2,18 V10 A2,2 0 0 1 4,8 Z M4,10 H16 V18 H4 Z";
	private const string Monitor = "M4,3 H20 A2,2 0 0 1 22,5 V15 A2,2 0 0 1 20,17 H4 A2,2 0 0 1 2,15 V5 A2,2 0 0 1 4,3 Z M4,5 H20 V15 H4 Z M10,17 H14 V19.8 H10 Z M7.75,19.8 H16.25 A0.85,0.85 0 0 1 16.25,21.5 H7.75 A0.85,0.85 0 0 1 7.75,19.8 Z";
	// Terminal: rounded box with the >_ shape knocked out.
	private const string Terminal = "M4.5,4 H19.5 A2.5,2.5 0 0 1 22,6.5 V17.5 A2.5,2.5 0 0 1 19.5,20 H4.5 A2.5,2.5 0 0 1 2,17.5 V6.5 A2.5,2.5 0 0 1 4.5,4 Z M5.6,8.3 L6.7,7.2 L11.5,12 L6.7,16.8 L5.6,15.7 L9.3,12 Z M12.5,15.2 H18.5 V16.7 H12.5 Z";
	// Network: one box linked to two boxes below.
	private const string Network = "M10,2.5 H14 A1.5,1.5 0 0 1 15.5,4 V7 A1.5,1.5 0 0 1 14,8.5 H10 A1.5,1.5 0 0 1 8.5,7 V4 A1.5,1.5 0 0 1 10,2.5 Z M11.25,8.5 H12.75 V12 H18.75 V15.5 H17.25 V13.5 H6.75 V15.5 H5.25 V12 H11.25 Z M4,15.5 H8 A1.5,1.5 0 0 1 9.5,17 V20 A1.5,1.5 0 0 1 8,21.5 H4 A1.5,1.5 0 0 1 2.5,20 V17 A1.5,1.5 0 0 1 4,15.5 Z M16,15.5 H20 A1.5,1.5 0 0 1 21.5,17 V20 A1.5,1.5 0 0 1 20,21.5 H16 A1.5,1.5 0 0 1 14.5,20 V17 A1.5,1.5 0 0 1 16,15.5 Z";
	// Hypervisor hosts: three stacked layers.
	private const string Stack = "M12,4 L20,8 L12,12 L4,8 Z M4,12 L6.2,10.9 L12,13.8 L17.8,10.9 L20,12 L12,16 Z M4,16 L6.2,14.9 L12,17.8 L17.8,14.9 L20,16 L12,20 Z";
	// Laptop: screen above a flat base.
	private const string Laptop = "M5.5,4.5 H18.5 A1.5,1.5 0 0 1 20,6 V16 H4 V6 A1.5,1.5 0 0 1 5.5,4.5 Z M5.8,6.3 H18.2 V14.4 H5.8 Z M1.5,16.8 H22.5 V17.6 A1.9,1.9 0 0 1 20.6,19.5 H3.4 A1.9,1.9 0 0 1 1.5,17.6 Z";
	// Mac mini: a flat round-cornered box.
	private const string MacMini = "M4,7.5 H20 A2.5,2.5 0 0 1 22.5,10 V14 A2.5,2.5 0 0 1 20,16.5 H4 A2.5,2.5 0 0 1 1.5,14 V10 A2.5,2.5 0 0 1 4,7.5 Z M2.6,10.1 H21.4 V10.9 H2.6 Z M19.6,13.6 A0.8,0.8 0 1 0 18,13.6 A0.8,0.8 0 1 0 19.6,13.6 Z";
	/// <summary>File transfer tiles: arrows up and down.</summary>
	private const string ArrowsUpDown = "M8,3 L13,8 L11.6,9.4 L9,6.8 V21 H7 V6.8 L4.4,9.4 L3,8 Z M16,21 L21,16 L19.6,14.6 L17,17.2 V3 H15 V17.2 L12.4,14.6 L11,16 Z";
	/// <summary>Server rack with three units.</summary>
	private const string Rack = "M4.5,3 H19.5 A1.5,1.5 0 0 1 21,4.5 V6.5 A1.5,1.5 0 0 1 19.5,8 H4.5 A1.5,1.5 0 0 1 3,6.5 V4.5 A1.5,1.5 0 0 1 4.5,3 Z M7.4,5.5 A0.9,0.9 0 1 0 5.6,5.5 A0.9,0.9 0 1 0 7.4,5.5 Z M12,4.9 H18 V6.1 H12 Z M4.5,9.5 H19.5 A1.5,1.5 0 0 1 21,11 V13 A1.5,1.5 0 0 1 19.5,14.5 H4.5 A1.5,1.5 0 0 1 3,13 V11 A1.5,1.5 0 0 1 4.5,9.5 Z M7.4,12 A0.9,0.9 0 1 0 5.6,12 A0.9,0.9 0 1 0 7.4,12 Z M12,11.4 H18 V12.6 H12 Z M4.5,16 H19.5 A1.5,1.5 0 0 1 21,17.5 V19.5 A1.5,1.5 0 0 1 19.5,21 H4.5 A1.5,1.5 0 0 1 3,19.5 V17.5 A1.5,1.5 0 0 1 4.5,16 Z M7.4,18.5 A0.9,0.9 0 1 0 5.6,18.5 A0.9,0.9 0 1 0 7.4,18.5 Z M12,17.9 H18 V19.1 H12 Z";

	/// <summary>
	/// This is a substring test on the whole joined text, so a keyword can include separators, as
	/// "-pc-" and "-sw-" rely on.
	/// </summary>
	private static bool Has(string name, params string[] parts) => parts.Any(name.Contains);

	/// <summary>
	/// This is an ordinal prefix test on each word; the words are already lowercase, so "DC01" in a
	/// name matches "dc".
	/// </summary>
	private static bool HasWord(string[] words, params string[] parts) =>
		words.Any(word => parts.Any(p => word.StartsWith(p, StringComparison.Ordinal)));
}
