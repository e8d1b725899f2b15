namespace SolraZo.Core.Connections;

/// <summary>A folder of connection files, and the name the tree shows for it.</summary>
public sealed record Location(string Name, string Path);

/// <summary>What a new connection starts with, from the settings.</summary>
public sealed record NewConnectionDefaults(string User, bool FullScreen, bool DynamicResolution, bool AllMonitors, bool Clipboard, bool Drives);
