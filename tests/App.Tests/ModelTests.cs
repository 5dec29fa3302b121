/*
 * Tests MainViewModel's change notifications and cancellation, and Snapshot's value equality,
 * cloning and deconstruction. Announced attaches a list to PropertyChanged after the setup values
 * are set, so a test counts only the events its own assignments raise.
 */
using App.Stages;
using Xunit;

namespace App.Tests;

public class MainViewModelTests
{
    static List<string?> Announced(MainViewModel item)
    {
        var names = new List<string?>();
        item.PropertyChanged += (_, e) => names.Add(e.PropertyName);
        return names;
    }

    [Fact]
    public void SmallProgressChangesAreStoredButNotAnnounced()
    {
        var item = new MainViewModel { Progress = 50 };
        var names = Announced(item);

        // A 0.01 step from 50 is stored but raises no event, while a 0.05 step raises exactly one.
        // The announcement threshold lies between those two steps.
        item.Progress = 50.01;
        Assert.Equal(50.01, item.Progress);
        Assert.Empty(names);

        item.Progress = 50.05;
        Assert.Equal(50.05, item.Progress);
        Assert.Single(names);
    }

    [Fact]
    public void CaptionAndStageAnnounceAChangeOnce()
    {
        var item = new MainViewModel();
        var names = Announced(item);

        // Repeating the same value raises nothing, so four assignments give two events, one for
        // Caption and one for Stage, with different property names.
        item.Caption = "a";
        item.Caption = "a";
        item.Stage = Stage.Downloading;
        item.Stage = Stage.Downloading;

        Assert.Equal(2, names.Count);
        Assert.NotEqual(names[0], names[1]);
    }

    [Fact]
    public void CancelPendingCancelsTheAbortSignal()
    {
        var item = new MainViewModel();
        var signal = item.AbortSignal;

        // CancelPending cancels the token handed out before the call and leaves the item in
        // Waiting.
        item.CancelPending();

        Assert.True(signal.IsCancellationRequested);
        Assert.Equal(Stage.Waiting, item.Stage);
    }
}

public class SnapshotTests
{
    /// <summary>
    /// Derived has the same field values as a plain Snapshot but reports its own RuntimeType, which
    /// equality compares in both directions.
    /// </summary>
    sealed class Derived : Snapshot
    {
        public Derived() : base(1, 2, 3, 4, 0.5) { }
        protected override Type RuntimeType => typeof(Derived);
    }

    [Fact]
    public void EqualFieldsAreEqualWithEqualHashesNaNIncluded()
    {
        // Both snapshots hold NaN in the last field, yet they compare equal and hash alike,
        // although double's == would call NaN unequal to itself. Comparing with null gives false
        // rather than throwing.
        var a = new Snapshot(1, 2, 3, 4, double.NaN);
        var b = new Snapshot(1, 2, 3, 4, double.NaN);

        Assert.True(a == b);
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
        Assert.NotEqual(a, new Snapshot(1, 2, 3, 5, double.NaN));
        Assert.False(a == null);
    }

    [Fact]
    public void DerivedTypeIsNeverEqualToAPlainSnapshot()
    {
        var plain = new Snapshot(1, 2, 3, 4, 0.5);
        var derived = new Derived();

        Assert.False(plain.Equals(derived));
        Assert.False(derived.Equals(plain));
    }

    [Fact]
    public void CloneIsEqualAndDeconstructGivesTheFieldsBack()
    {
        var a = new Snapshot(1, 2, 3, 4, 0.5);

        Assert.Equal(a, a.Clone());
        Assert.NotSame(a, a.Clone());
        // Deconstruction returns the fields in constructor order, and the first two come back as
        // long.
        var (origin, length, count, index, scale) = a;
        Assert.Equal((1L, 2L, 3, 4, 0.5), (origin, length, count, index, scale));
    }
}
