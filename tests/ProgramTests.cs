using System.Linq;
using Xunit;

/// <summary>
/// One run a program, started as its users start it.
/// </summary>
public class ProgramTests
{
    [Fact]
    public void FindingRootsFindsTheRootOfF()
    {
        using (ProgramRun p = new ProgramRun())
        {
            string output = p.Run("FindingRoots", "0 1 4");
            Assert.Contains("Given interval: [ 0, 1 ),  number of procs/cores = 4", output);
            Assert.Contains("The root is 0.674527953", output);
            Assert.Contains("The root isn't found in given interval ...", p.Run("FindingRoots", "0 0.5 2"));
        }
    }

    [Fact]
    public void All2allSendsFromEveryProcessToEveryOther()
    {
        using (ProgramRun p = new ProgramRun())
        {
            string[] lines = p.Run("all2all", "3").Split('\n').Where(l => l != "").OrderBy(l => l).ToArray();
            Assert.Equal(new[] { "0 <- 1", "0 <- 2", "1 <- 0", "1 <- 2", "2 <- 0", "2 <- 1" }, lines);
            Assert.Contains("Usage: all2all.exe <number of processes>", p.Run("all2all", ""));
        }
    }

    [Fact]
    public void AmicableNumbersPrintsFriendlyGroupsThenAmicablePairs()
    {
        using (ProgramRun p = new ProgramRun())
        {
            string[] lines = p.Run("AmicableNumbers", "1 300 2").Split('\n').Where(l => l != "").ToArray();
            string[] groups = lines.Take(6)
                .Select(l => string.Join(" ", l.Replace(" are FRIENDLY", "").Split(' ').Select(int.Parse).OrderBy(n => n)))
                .OrderBy(g => g).ToArray();
            Assert.Equal(new[] { "12 234", "30 140", "40 224", "6 28", "80 200", "84 270" }, groups);
            Assert.Equal(new[] { "284 and 220 are AMICABLE" }, lines.Skip(6));
            Assert.Contains("Number of threads/cores must be power of 2 ...", p.Run("AmicableNumbers", "1 300 3"));
        }
    }

    [Fact]
    public void FibComputesThroughJoinedChannels()
    {
        using (ProgramRun p = new ProgramRun())
        {
            Assert.Contains("For n = 10 value is 55", p.Run("Fib", "10"));
            Assert.Contains("Usage: Fib.exe <number>", p.Run("Fib", ""));
        }
    }

    [Fact]
    public void FibAdvRunsItsMovableMethod()
    {
        using (ProgramRun p = new ProgramRun())
        {
            Assert.Equal("Movable -> n = 10\nLocal -> n = 10\nFor n = 10 value is 55\n", p.Run("FibAdv", "10"));
            Assert.Contains("Usage: FibAdv.exe <number>", p.Run("FibAdv", ""));
        }
    }
}
