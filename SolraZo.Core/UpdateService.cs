/*
 * Names the package formats handled for updates and the possible outcomes of an update check.
 */
namespace SolraZo.Core;

public enum PackageFormat { Deb, RpmFedora, RpmOpenSuse, Arch }

public enum UpdateStatus { UpToDate, Available, Offline, Failed }
