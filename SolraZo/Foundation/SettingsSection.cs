namespace SolraZo;

/// The pages of the settings, in the order the list shows them.
public enum SettingsSection
{
    General,
    Connections,
    Sessions,
    Users,
    About
}
