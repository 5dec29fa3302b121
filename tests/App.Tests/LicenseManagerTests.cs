/*
 * Tests the LicenseManager singleton against its state file under the per-user config folder. The
 * constructor deletes that file before every test, so each test starts from no saved state. The
 * tests cover a fresh machine-bound trial, an expired trial written by hand, refused activations,
 * and daily usage counting. Because the instance is shared, a test sees a different licence state
 * only by changing what the state file holds.
 */
using System.Text.Json.Nodes;
using App.Resources;
using App.Stages;
using Xunit;

namespace App.Tests;

public class LicenseManagerTests
{
    static LicenseManager Licence => LicenseManager.GetInstance();

    // Where LicenseManager keeps its state file, under the per-user config folder.
    static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.GetText191(), StringTable.GetText215());

    public LicenseManagerTests()
    {
        // The singleton is touched first, so the delete always runs after the instance exists and
        // each test begins with no state file.
        _ = Licence;
        File.Delete(StatePath);
    }

    [Fact]
    public void FirstStatusIsAValidTrialBoundToThisMachine()
    {
        var status = Licence.GetLicenseStatus();

        Assert.True(status.IsPremium);
        Assert.True(status.IsTrial);
        Assert.False(status.IsActivated);
        Assert.Equal(7, status.Limit);
        Assert.True(Licence.IsLicenseValid(status));
        // This status has the same flags and limit, but its Title has one extra character. It is
        // rejected, so validity rests on Title matching what the manager produced, not on the
        // flags alone.
        var copy = new PageOptions { IsPremium = true, IsTrial = true, Limit = 7, Title = status.Title + "0" };
        Assert.False(Licence.IsLicenseValid(copy));
    }

    [Fact]
    public void TrialStartedMoreThanSevenDaysAgoHasExpired()
    {
        // The file holds only a trial start, as a round-trip ("o") UTC timestamp eight days back.
        // That is one day past the seven-day trial.
        File.WriteAllText(StatePath, new JsonObject
        {
            [StringTable.GetText223()] = DateTime.UtcNow.AddDays(-8).ToString("o"),
        }.ToJsonString());

        var status = Licence.GetLicenseStatus();

        Assert.False(status.IsPremium);
        Assert.False(status.IsTrial);
        Assert.Equal(0, status.Limit);
        Assert.False(Licence.IsLicenseValid(status));
    }

    [Fact]
    public void ActivationRefusesABlankKeyAndOneNoServerConfirms()
    {
        Assert.False(Licence.TryActivate("  ", out var blank));
        Assert.NotEmpty(blank);
        // A well-formed key still fails when no server confirms it. Its message differs from the
        // blank-key one, and the status stays unactivated.
        Assert.False(Licence.TryActivate("ABCD-EFGH-IJKL-MNOP", out var unconfirmed));
        Assert.NotEmpty(unconfirmed);
        Assert.NotEqual(blank, unconfirmed);
        Assert.False(Licence.GetLicenseStatus().IsActivated);
    }

    [Fact]
    public void UsagePastTheDailyLimitIsRefusedAndWritesNothing()
    {
        // Asking for 6 against a limit of 5 fails, reports all 5 left and creates no state file.
        // Then 2 succeeds and leaves 3. Then 4 more (2+4=6 > 5) is refused, and the count stays at
        // 3.
        Assert.False(Licence.TryConsumeUsage(6, 5, out var remaining, out var message));
        Assert.Equal(5, remaining);
        Assert.NotEmpty(message);
        Assert.False(File.Exists(StatePath));

        Assert.True(Licence.TryConsumeUsage(2, 5, out remaining, out _));
        Assert.Equal(3, remaining);
        Assert.Equal(3, Licence.GetRemainingUsage(5));

        Assert.False(Licence.TryConsumeUsage(4, 5, out remaining, out _));
        Assert.Equal(3, remaining);
        Assert.Equal(3, Licence.GetRemainingUsage(5));
    }
}
