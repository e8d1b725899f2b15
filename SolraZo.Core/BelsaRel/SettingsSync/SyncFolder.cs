namespace BelsaRel.SettingsSync;

/// <summary>
/// Why a sync file was not used. None means it was usable.
/// </summary>
public enum SyncFileProblem { None, InvalidJson, OtherApp, NewerFormat }

public enum SyncScope
{
    Shared,
    System,
}

public enum SyncStatusKind { Off, Synced, Waiting, Invalid }

/// <summary>
/// Which copy is kept when both sides exist.
/// </summary>
public enum FolderAnswer { UseFolderSettings, UseThisComputersSettings, Neither }
