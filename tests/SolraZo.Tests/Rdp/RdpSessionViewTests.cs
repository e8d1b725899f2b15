/*
 * Opens an RDP tab through RdpSessionView for a .rdp file whose jump host entry names an SSH
 * connection file. It checks that the session connects through the tunnel. It also checks that the
 * certificate question names the real server, while the library itself was given the loopback
 * address. Settings go to a folder under the test root, so the run doesn't touch other settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using SolraZo.Core.Connections;
using SolraZo.Core.Rdp;
using SolraZo.Core.Sessions;
using SolraZo.Foundation;
using SolraZo.Sessions.Rdp;

using SolraZo.Core.Tests.Rdp;

namespace SolraZo.Tests.Rdp;

/// <summary>
/// An RDP tab as the app opens it: RdpSessionView with the stand-in bridge library
/// (SOLRAZO_RDPBRIDGE), and a jump host from the ssh fixture (127.0.0.1:2223, key sign-in).
/// </summary>
public sealed class RdpSessionViewTests
{
    private const string FixtureKey = "/var/lib/solrazo-ci/ssh/id_ed25519";

    [Fact]
    public Task ThroughAJumpHostTheLibraryDialsTheTunnel() => Harness.Run(async () =>
    {
        string root = Harness.NewRoot();
        AppInfo.UseSettingsFolder(Path.Combine(root, "settings"));
        File.WriteAllText(Path.Combine(root, "Jump.sshconn"),
            $$"""{"host": "127.0.0.1", "port": 2223, "user": "szuser", "identityFile": "{{FixtureKey}}"}""");
        string path = Path.Combine(root, "Desk.rdp");
        // The jump host is named by file name alone, and Jump.sshconn sits in the same folder as
        // Desk.rdp.
        File.WriteAllText(path, "full address:s:localhost:3389\r\nusername:s:alice\r\nbelsarel jump host:s:Jump.sshconn\r\n");
        var host = new TestHost();
        var view = new RdpSessionView(new Connection(path, ConnectionKind.Rdp, "", "Desk", "localhost", "alice"), host,
            () => new RdpSessionSettings());
        var window = new Window { Width = 800, Height = 600, Content = view.View };
        window.Show();

        view.Start();
        // Polls for 30 seconds. If the session ends first, its End message becomes the failure
        // text.
        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
        while (view.Status != SessionStatus.Connected)
        {
            Assert.True(DateTime.UtcNow < deadline, view.End?.Message ?? "timed out");
            await Task.Delay(50);
        }

        // The library was given the tunnel's loopback address; the question is about the server.
        CertificateQuestion question = Assert.Single(host.Questions);
        // Host is the server from the .rdp file, and Name is the loopback address the library
        // dialled.
        Assert.Equal(("localhost", "127.0.0.1"), (question.Host, question.Name));
        view.Close();
        window.Close();
    });

    private sealed class TestHost : ISessionHost
    {
        /// <summary>
        /// Collects every certificate question, so the test can require exactly one.
        /// </summary>
        public readonly List<CertificateQuestion> Questions = [];

        public string? SavedPassword(string key) => key == "alice" ? Bridge.Password : null;

        public void SavePassword(string key, string password) { }

        public Task<SignInAnswer?> AskSignInAsync(SignInRequest request) => Task.FromResult<SignInAnswer?>(null);

        public Task<CertificateTrust> AskCertificateAsync(CertificateQuestion question)
        {
            Questions.Add(question);
            return Task.FromResult(CertificateTrust.Once);
        }

        /// <summary>
        /// Accepts every host key, so the tunnel opens without a prompt.
        /// </summary>
        public Task<bool> AskHostKeyAsync(HostKeyQuestion question) => Task.FromResult(true);
    }
}
