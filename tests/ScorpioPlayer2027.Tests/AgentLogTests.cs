/*
 * Checks the process-wide agent log: total counts each accepted Add, while Snapshot returns at
 * most 2000 of the newest entries, oldest first, up to its limit.
 */
using WelnoVik;
using Xunit;

namespace ScorpioPlayer2027.Tests;

public class AgentLogTests
{
    [Fact]
    public void SnapshotKeepsTheNewestEntriesWithinItsLimitAndCountsEveryMessage()
    {
        // The total is read first because other tests also write to the shared log.
        var before = (long)ScorpioPlayer2027AgentLog.Snapshot(1)["total"]!;
        for (int i = 0; i < 2100; i++) ScorpioPlayer2027AgentLog.Add("m" + i, "test");
        // A null message adds nothing: the total rises by exactly 2100.
        ScorpioPlayer2027AgentLog.Add(null!);

        var all = ScorpioPlayer2027AgentLog.Snapshot(5000);
        Assert.Equal(before + 2100, (long)all["total"]!);
        Assert.Equal(2000, (int)all["count"]!);
        Assert.Equal("m2099", (string)all["entries"]![1999]!["msg"]!);

        var three = ScorpioPlayer2027AgentLog.Snapshot(3);
        Assert.Equal(new[] { "m2097", "m2098", "m2099" }, three["entries"]!.Select(e => (string)e["msg"]!));
        Assert.Equal("test", (string)three["entries"]![0]!["src"]!);
        // A limit of 0 gives 100 entries.
        Assert.Equal(100, (int)ScorpioPlayer2027AgentLog.Snapshot(0)["count"]!);
    }
}
