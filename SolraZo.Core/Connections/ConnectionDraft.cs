/*
 * Holds a connection's editable settings as an immutable record, loaded from either an RDP file or
 * a JSON connection file by From and written back by the matching ApplyTo. The RDP path covers
 * display, redirection, gateway and jump host settings, while the other path covers port,
 * identity, path, TLS, passive mode, jump host and forwards.
 */
namespace SolraZo.Core.Connections;

public sealed record ConnectionDraft
{
	public ConnectionKind Kind { get; init; }
	public string Name { get; init; } = "";
	public string Host { get; init; } = "";
	public string User { get; init; } = "";
	public string Folder { get; init; } = "";
	public bool FullScreen { get; init; }
	public bool DynamicResolution { get; init; } = true;
	public bool AllMonitors { get; init; }
	public bool Clipboard { get; init; } = true;
	public bool Drives { get; init; }

	public string Gateway { get; init; } = "";
	public int Port { get; init; } = 22;
	public string IdentityFile { get; init; } = "";
	public bool Legacy { get; init; }
	public string RemotePath { get; init; } = "";
	public bool Tls { get; init; }
	public bool Passive { get; init; } = true;
	// Applies to RDP and SSH alike; empty means reach the host directly.
	public string JumpHost { get; init; } = "";
	public PortForwardList Forwards { get; init; } = PortForwardList.Empty;

	/// <summary>
	/// For non-RDP kinds the key is trimmed, lower-cased user@host, so User " Ann " and Host "Box"
	/// give "ann@box". RDP uses User exactly as typed.
	/// </summary>
	public string PasswordKey => Kind != ConnectionKind.Rdp
		? ConnectionFile.PasswordKey(User, Host)
		: User;

	/// <summary>
	/// A missing "dynamic resolution" or "redirectclipboard" value counts as on. Full screen is
	/// only screen mode id 2, and any non-empty drive list counts as on. Port is never read from
	/// the file, so it is always the RDP default.
	/// </summary>
	public static ConnectionDraft From(Connection connection, RdpFile file)
		=> new()
		{
			Kind = ConnectionKind.Rdp,
			Name = connection.Name,
			Folder = connection.Folder,
			Host = file.String("full address"),
			User = file.String("username"),
			FullScreen = file.Int("screen mode id") == 2,
			DynamicResolution = (file.Int("dynamic resolution") ?? 1) == 1,
			AllMonitors = file.Int("use multimon") == 1,
			Clipboard = (file.Int("redirectclipboard") ?? 1) == 1,
			Drives = file.String("drivestoredirect").Length > 0,
			Gateway = file.String("gatewayhostname"),
			JumpHost = file.String(JumpHosts.RdpKey),
			Port = ConnectionKinds.DefaultPort(ConnectionKind.Rdp),
		};

	/// <summary>
	/// A file without a port yields this kind's default port.
	/// </summary>
	public static ConnectionDraft From(Connection connection, ConnectionFile file)
		=> new()
		{
			Kind = connection.Kind,
			Name = connection.Name,
			Folder = connection.Folder,
			Host = file.Host,
			User = file.User,
			Port = file.Port(ConnectionKinds.DefaultPort(connection.Kind)),
			IdentityFile = file.IdentityFile,
			Legacy = file.Legacy,
			RemotePath = file.RemotePath,
			Tls = file.Tls,
			Passive = file.Passive,
			JumpHost = file.JumpHost,
			Forwards = file.Forwards,
		};

	public void ApplyTo(RdpFile file)
	{
		file.Set("full address", Host.Trim(' ', '\t'));
		file.Set("username", User.Trim(' ', '\t'));
		// Writes 2 or 1, matching From's test for 2 when reading it back.
		file.Set("screen mode id", FullScreen ? 2 : 1);
		file.Set("dynamic resolution", DynamicResolution ? 1 : 0);
		file.Set("use multimon", AllMonitors ? 1 : 0);
		file.Set("redirectclipboard", Clipboard ? 1 : 0);

		// Turning drives off removes the key rather than storing an empty value, which From would
		// also read as off.
		if (Drives)
			file.Set("drivestoredirect", "*");
		else
			file.Remove("drivestoredirect");

		var gateway = Gateway.Trim(' ', '\t');
		// A blank gateway drops the usage method too, so no method is left without a host.
		if (gateway.Length == 0)
		{
			file.Remove("gatewayhostname");
			file.Remove("gatewayusagemethod");
		}
		else
		{
			file.Set("gatewayhostname", gateway);
			file.Set("gatewayusagemethod", 1); // always use this gateway
		}

		var jump = JumpHost.Trim(' ', '\t');
		if (jump.Length == 0)
			file.Remove(JumpHosts.RdpKey);
		else
			file.Set(JumpHosts.RdpKey, jump);

		// Only fill these in when absent so an existing file keeps
		// whatever it had chosen.
		if (file.String("authentication level").Length == 0)
			file.Set("authentication level", 2);
		if (file.String("prompt for credentials").Length == 0)
			file.Set("prompt for credentials", 0);
		if (file.String("audiomode").Length == 0)
			file.Set("audiomode", 0);
	}

	public void ApplyTo(ConnectionFile file)
	{
		// Only spaces and tabs are trimmed. The port is always written, even when it equals the
		// default.
		file.Host = Host.Trim(' ', '\t');
		file.User = User.Trim(' ', '\t');
		file.SetPort(Port);
		file.IdentityFile = IdentityFile.Trim(' ', '\t');
		file.Legacy = Legacy;
		file.RemotePath = RemotePath.Trim(' ', '\t');
		file.Tls = Tls;
		file.Passive = Passive;
		file.JumpHost = JumpHost.Trim(' ', '\t');
		// ConnectionFile's setter leaves the file untouched when the known forwards already equal
		// this list.
		file.Forwards = Forwards;
	}
}
