/*
 * Checks the install counter and the installation identity, with ServicesStandIn's Log listing the
 * posts the services received. The counter reads its switch, the last counted day and its request
 * through delegates, so the test changes local variables to steer it. The test learns that a count
 * happened through the callback that stores the day. The second test covers the persisted
 * installation file and the id derived from a machine id.
 */
using System.Globalization;
using SolraZo.Core.Reviews;

namespace SolraZo.Core.Tests.Reviews;

/// <summary>
/// Tests in the same xUnit collection are not run in parallel, so the review tests never post into
/// the same log at the same time.
/// </summary>
[Collection("services")]
public class InstallCountTests
{
    [Fact]
    public async Task CountsOnceADayOnlyWhileSwitchedOn()
    {
        using var services = new ServicesStandIn();
        var (enabled, day, counted) = (false, (string?)null, new TaskCompletionSource());
        using var counter = new InstallCounter(new HttpInstallCountTransport(),
            () => InstallCountRequest.From("id-1", "remote", "linux", "1.0.0", "Debian 12"),
            () => enabled, () => day, d => { day = d; counted.TrySetResult(); });

        // While switched off, a count posts nothing at all.
        await counter.CountAsync();
        Assert.Empty(services.Log());

        enabled = true;
        counter.Start();
        // Start counts in the background, and the day callback completing this source is the only
        // signal that it happened.
        await counted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), day);
        // Counting again on the same day adds no second post, as the single log entry shows.
        await counter.CountAsync();
        var post = Assert.Single(services.Log())!;
        Assert.Equal("/installs", (string?)post["path"]);
        Assert.Equal("id-1", (string?)post["body"]!["id"]);
        Assert.Equal("Debian 12", (string?)post["body"]!["os"]);
    }

    [Fact]
    public void InstallationKeepsItsNumberAndItsSentReview()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "settings", "installation.json");
        var store = new InstallationStore(path);
        Assert.False(store.ReviewSent);
        var number = store.InstallationNumber();
        store.MarkReviewSent();
        var again = new InstallationStore(path);
        Assert.Equal(number, again.InstallationNumber());
        Assert.True(again.ReviewSent);

        // A trailing newline and mixed case are accepted, while text that is not a machine id
        // reads as null.
        var machine = InstallationId.ReadMachineId(temp.File("machine-id", "0123456789ABCDEF0123456789abcdef\n"));
        var id = InstallationId.FromMachineId("remote", machine);
        Assert.True(Guid.TryParse(id, out _));
        Assert.Equal(id, InstallationId.FromMachineId("remote", machine));
        // The id is stable across calls and depends on both the app name and the machine.
        Assert.NotEqual(id, InstallationId.FromMachineId("other", machine));
        Assert.Null(InstallationId.ReadMachineId(temp.File("broken", "not a machine id")));
    }
}
