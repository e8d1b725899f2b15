using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using SolraZo.Core.Secrets;
using SolraZo.Core.Sessions;
using SolraZo.Foundation;
using SolraZo.Resources;
using SolraZo.Views;

namespace SolraZo.Sessions;

/// <summary>
/// The app's side of <see cref="ISessionHost"/>: saved passwords come from the secret store, and
/// every question is a dialog over the main window.
///
/// Sessions ask from their own threads, so each question is shown on the UI thread and the caller
/// gets a task that completes when it is answered.
/// </summary>
public sealed class SessionHost(ISecretStore secrets, Func<MainWindow?> window) : ISessionHost
{
    /// <summary>
    /// Read through the thread pool, so a store that finishes on the calling thread's context cannot
    /// wait on a UI thread this call is holding.
    /// </summary>
    public string? SavedPassword(string key) => Task.Run(() => secrets.GetAsync(key)).GetAwaiter().GetResult();

    public void SavePassword(string key, string password) => _ = SaveAsync(key, password);

    private async Task SaveAsync(string key, string password)
    {
        try
        {
            await secrets.SetAsync(key, password).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // The password still signs in this once; it only isn't kept.
            App.Log(e);
        }
    }

    public Task<SignInAnswer?> AskSignInAsync(SignInRequest request) =>
        Dispatcher.UIThread.InvokeAsync(() => InputDialog.SignInAsync(window(), request));

    public Task<SecretAnswer?> AskSecretAsync(SecretRequest request) =>
        Dispatcher.UIThread.InvokeAsync(() => InputDialog.SecretAsync(window(), request));

    public Task<bool> AskHostKeyAsync(HostKeyQuestion question) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // ssh's key type and fingerprint, under the host as ssh named it.
            var text = Strings.HostKey_UnknownText + "\n\n" + question.Host + "\n" + (question.KeyType + " " + question.Fingerprint).Trim();
            // Cancel is the default, so Return alone does not trust a key nobody has checked.
            var answer = await MessageDialog.AskAsync(window(), question.Connection, text, MessageBoxImage.Warning, MessageBoxResult.Cancel,
                (Strings.Main_Connect, MessageBoxResult.Yes), (Strings.Common_Cancel, MessageBoxResult.Cancel));
            return answer == MessageBoxResult.Yes;
        });

    public Task<CertificateTrust> AskCertificateAsync(CertificateQuestion question) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var title = question.Changed ? Strings.Certificate_ChangedTitle : Strings.Certificate_UnknownTitle;
            var text = (question.Changed ? Strings.Certificate_ChangedText : Strings.Certificate_UnknownText) + "\n\n" + question.Host
                + "\n" + Strings.Certificate_IssuedFor + ": " + question.Name
                + "\n" + Strings.Certificate_Fingerprint + ": " + question.Fingerprint;
            if (question.Mismatch)
                text += "\n\n" + Strings.Certificate_Mismatch;
            // Cancel is the default, so Return alone does not trust a certificate nobody has checked.
            var answer = await MessageDialog.AskAsync(window(), title, text, MessageBoxImage.Warning, MessageBoxResult.Cancel,
                (Strings.Certificate_TrustOnce, MessageBoxResult.Yes), (Strings.Certificate_TrustAlways, MessageBoxResult.OK),
                (Strings.Common_Cancel, MessageBoxResult.Cancel));
            return answer switch
            {
                MessageBoxResult.Yes => CertificateTrust.Once,
                MessageBoxResult.OK => CertificateTrust.Always,
                _ => CertificateTrust.Cancel,
            };
        });
}
