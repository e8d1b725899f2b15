namespace SolraZo.Core.Sessions;

/// <summary>
/// A certificate the person is asked to accept, and whether it changed or does not match its host.
/// </summary>
public sealed record CertificateQuestion(string Host, string Name, string Issuer, string Fingerprint, bool Changed, bool Mismatch);
