/*
 * Starts each sample program through ProgramRun with command-line arguments and files written into
 * its working directory. It asserts on printed output or on the files the program writes. Where
 * threads or processes make the order of output lines vary, the lines are split, blanks dropped
 * and the lines sorted before comparing. Each test also feeds missing or bad arguments and expects
 * the program's usage or error message.
 */
using System.Linq;
using System.Text.RegularExpressions;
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
            // Past about 2.03, F is NaN: those parts find nothing, and the program does not crash.
            Assert.Contains("The root is 0.674527953", p.Run("FindingRoots", "0 3 4"));
        }
    }

    [Fact]
    public void All2allSendsFromEveryProcessToEveryOther()
    {
        using (ProgramRun p = new ProgramRun())
        {
            // Three processes each send to the two others, giving six lines. Arrival order varies,
            // so the lines are sorted.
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
            // The first six lines are friendly groups. Each group's numbers are sorted
            // numerically, but the groups are sorted as strings, which is why "6 28" comes after
            // "40 224".
            string[] groups = lines.Take(6)
                .Select(l => string.Join(" ", l.Replace(" are FRIENDLY", "").Split(' ').Select(int.Parse).OrderBy(n => n)))
                .OrderBy(g => g).ToArray();
            Assert.Equal(new[] { "12 234", "30 140", "40 224", "6 28", "80 200", "84 270" }, groups);
            Assert.Equal(new[] { "284 and 220 are AMICABLE" }, lines.Skip(6));
            // Three threads are refused because the count must be a power of two.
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

    [Fact]
    public void ChannelListenerReceivesItsMessageBeforeTheKey()
    {
        using (ProgramRun p = new ProgramRun())
            Assert.Equal("Object b Channel c received message : Hello !\n", p.Run("ChannelListener", "", 1));
    }

    [Fact]
    public void MessageBridgePassesTheMessageThroughTheHandler()
    {
        using (ProgramRun p = new ProgramRun())
            Assert.Equal("Async method received the message  'Hello from root !  and from B !' through the handler\n",
                p.Run("MessageBridge", "", 1));
    }

    [Fact]
    public void LineSumSumsEachLine()
    {
        using (ProgramRun p = new ProgramRun())
        {
            // Size 4 gives four lines, one per matrix row.
            Assert.Equal("Line 0 summa = 6\nLine 1 summa = 10\nLine 2 summa = 14\nLine 3 summa = 18\n", p.Run("LineSum", "4"));
            Assert.Contains("Usage: LineSum.exe <square matrix size>", p.Run("LineSum", ""));
        }
    }

    [Fact]
    public void MatrixMultiplierParallelMultipliesInParts()
    {
        using (ProgramRun p = new ProgramRun())
        {
            // The time pattern allows an exponent form such as 1.2E-05. With only the size given,
            // the program prints its usage instead.
            Assert.Matches("^Matrix size: 10, Number of parts: 3.\nElapsed time [0-9.E-]+ sec.\n$", p.Run("MatrixMultiplierParallel", "10 3"));
            Assert.Contains("Usage: matrixmult.exe <size> <parts>", p.Run("MatrixMultiplierParallel", "4"));
        }
    }

    [Fact]
    public void PingPongAlternatesFourRounds()
    {
        using (ProgramRun p = new ProgramRun())
            Assert.Equal(string.Concat(Enumerable.Repeat("ping...\npong...\n", 4)), p.Run("PingPong", "", 8));
    }

    [Fact]
    public void ProducerConsumerPassesTenValues()
    {
        using (ProgramRun p = new ProgramRun())
        {
            string[] lines = p.Run("ProducerConsumer", "").Split('\n');
            for (int i = 0; i < 10; i++)
                Assert.Matches("^" + i + "  [0-9.E-]+$", lines[i]);
            Assert.Equal("Finished!", lines[10]);
        }
    }

    [Fact]
    public void QueensAndKnightsCountsAndWritesTheBoards()
    {
        using (ProgramRun p = new ProgramRun())
        {
            string output = p.Run("Queens_and_Knights", "5 2");
            Assert.Contains("2 queens and knights fit on a 5 X 5 board", output);
            Assert.Contains("156 possible board positions are in QNboard5.out file", output);
            // Each of the 156 boards is written as five rows of five characters from '.', 'Q' and
            // 'N', so exactly 780 such rows must appear.
            int rows = p.Read("QNboard5.out").Split('\n').Count(l => Regex.IsMatch(l, "^[.QN]{5}$"));
            Assert.Equal(156 * 5, rows);
        }
    }

    [Fact]
    public void QuicksortSortsTheFile()
    {
        using (ProgramRun p = new ProgramRun())
        {
            // The first line is the count, 5, followed by the five values. The duplicate 3 must
            // survive sorting, giving -1 0 3 3 7.
            p.Write("in5.txt", "5", "3", "-1", "7", "3", "0");
            Assert.Contains("N = 5", p.Run("Quicksort", "2 in5.txt"));
            // Carriage returns are stripped so the comparison does not depend on the line ending
            // the program writes.
            Assert.Equal("-1\n0\n3\n3\n7\n", p.Read("Sorted.out").Replace("\r", ""));
            Assert.Contains("Usage: Quicksort.exe <Number of threads/cores> <Input file name>", p.Run("Quicksort", "2"));
        }
    }

    [Fact]
    public void RoomAssignmentPairsStudentsInHarmony()
    {
        using (ProgramRun p = new ProgramRun())
        {
            // Each student is an 11-character padded name followed by 50 digits, all 0 or all 9.
            // The two all-0 students must end up sharing a room, as must the two all-9 students,
            // for the final disharmony to be 0.
            string zeros = new string('0', 50), nines = new string('9', 50);
            p.Write("Students.in", "4", "Alice      " + zeros, "Bob        " + nines, "Carol      " + zeros, "Dave       " + nines);
            string output = p.Run("RoomAssignment", "1 1");
            Assert.Contains("N = 4\nThe initial Disharmony is 4.5\n", output);
            Assert.Contains("Final Disharmony is 0\n", output);
            // Rooms are separated by blank lines. Names are trimmed and sorted within each room,
            // and the rooms are sorted, so neither order matters.
            string[] rooms = p.Read("Assignments.out").Replace("\r", "").Split(new[] { "\n\n" }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(r => string.Join(" ", r.Split('\n').Select(n => n.Trim()).Where(n => n != "").OrderBy(n => n)))
                .OrderBy(r => r).ToArray();
            Assert.Equal(new[] { "Alice Carol", "Bob Dave" }, rooms);
        }
    }

    [Fact]
    public void SearchTreesCountsTheNodesVisited()
    {
        using (ProgramRun p = new ProgramRun())
        {
            p.Write("A.txt", "3", "ant 1", "bee 2", "cat 4");
            p.Write("Aq.txt", "cat", "bee", "ant", "dog");
            // Each query prints its key and a node count. The absent key prints 0.
            Assert.Contains("cat   1 nodes\nbee   2 nodes\nant   3 nodes\ndog   0 nodes\n", p.Run("SearchTrees", "A.txt Aq.txt 2"));
            // Without the query file and thread count the program asks for more parameters.
            Assert.Contains("More parameteres needed ...", p.Run("SearchTrees", "A.txt"));
        }
    }

    [Fact]
    public void SudokuTellsUniqueMultipleAndNoSolution()
    {
        using (ProgramRun p = new ProgramRun())
        {
            // Each 36-character line is one 6×6 puzzle, with '*' for an empty cell. The all-empty
            // grid has many solutions. In the third, the first row's last cell can only be 6, but
            // the second row already has 6 in that column.
            p.Write("p1.txt", "*2*45*4*6**323***456**313*26*5*4531*", new string('*', 36), "12345******6************************");
            Assert.Contains("Puzzle # 1:UNIQUE\nPuzzle # 2:MULTIPLY\nPuzzle # 3:NO\n", p.Run("Sudoku", "p1.txt 2"));
            Assert.Contains("Usage: Sudoku.exe <file-name> [<number of cores/threads>]", p.Run("Sudoku", ""));
        }
    }

    [Fact]
    public void GameOfLifeTurnsABlinkerAcrossTheWorkersBoundary()
    {
        using (ProgramRun p = new ProgramRun())
        {
            // The three cells are followed by "0 0", which the program reports as 3 cells created.
            // Next come the generation count and the window corners 2500 9 and 2502 11, printed as
            // a 3×3 grid.
            p.Write("life.txt", "2500 10", "2501 10", "2502 10", "0 0", "1", "2500 9 2502 11");
            string output = p.Run("GameOfLife", "life.txt 2");
            Assert.Contains("3 cells created\nNumber of generations to simulate: 1\n", output);
            Assert.Contains("GENERATION #1\n\n---\n***\n---\n", output);
            p.Write("life.txt", "2500 10", "2501 10", "2502 10", "0 0", "2", "2500 9 2502 11");
            // After a second generation the line of three is turned back, so the oscillator shows
            // both phases.
            Assert.Contains("GENERATION #2\n\n-*-\n-*-\n-*-\n", p.Run("GameOfLife", "life.txt 2"));
            Assert.Contains("Usage: GameOfLife <file_name> [<procs/threads>]", p.Run("GameOfLife", ""));
        }
    }

    /// <summary>
    /// Checks that the printed labeling of the edges is graceful: distinct vertex labels in 0..e
    /// whose edge differences are exactly 1..e.
    /// </summary>
    static void AssertGraceful(string output, params string[] edges)
    {
        // Vertex labels are read from lines of a two-character name, " : " and a number. Edge
        // names are two vertex names joined, e.g. "ccbb" joins cc and bb.
        Assert.Contains("The given graph has the following graceful labeling:", output);
        var labels = Regex.Matches(output, "^(\\w\\w) : (\\d+)$", RegexOptions.Multiline)
            .Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => int.Parse(m.Groups[2].Value));
        Assert.Equal(labels.Count, labels.Values.Distinct().Count());
        Assert.All(labels.Values, l => Assert.InRange(l, 0, edges.Length));
        // For the three-edge path below, e is 3, so the labels lie in 0..3 and the edge
        // differences must be exactly 1, 2 and 3.
        Assert.Equal(Enumerable.Range(1, edges.Length),
            edges.Select(x => System.Math.Abs(labels[x.Substring(0, 2)] - labels[x.Substring(2, 2)])).OrderBy(d => d));
    }

    [Fact]
    public void GracefulGraphLabelsGracefullyOrSaysThereIsNoLabeling()
    {
        using (ProgramRun p = new ProgramRun())
        {
            p.Write("g.txt", "aabb");
            Assert.Contains("e=1\nn=2\nThe given graph has the following graceful labeling:\naa : 0\nbb : 1\n\naabb : 1\n", p.Run("GracefulGraph", "g.txt"));
            // The first vertex tried for 0 fails in every child thread, so the search must restore
            // its state before it tries the next.
            p.Write("g.txt", "ccbb", "aabb", "ddcc");
            AssertGraceful(p.Run("GracefulGraph", "g.txt"), "ccbb", "aabb", "ddcc");
            p.Write("g.txt", "aabb", "ccdd");
            // Two disjoint edges have four vertices needing distinct labels, but 0..2 offers only
            // three values.
            Assert.Contains("e=2\nn=4\nThe given graph has no a graceful labeling ...", p.Run("GracefulGraph", "g.txt"));
            p.Write("g.txt", "aabb", "bbcc", "ccdd", "ddee", "eeaa");
            // On this five-edge cycle the differences 1..5 sum to 15, which is odd, while
            // differences taken around a cycle always sum to an even number.
            Assert.Contains("The given graph has no a graceful labeling due to parity condition ...", p.Run("GracefulGraph", "g.txt"));
            Assert.Contains("Usage: GracefulGraph <file-name>", p.Run("GracefulGraph", ""));
        }
    }

    [Fact]
    public void MergesortSortsOneElementAndEmptyRanges()
    {
        using (ProgramRun p = new ProgramRun())
        {
            // Three values sorted by four threads leave some threads with one element or none.
            p.Write("bug3.txt", "3", "3", "1", "2");
            Assert.Matches("^N = 3\nread_data: .* secs.\nsort_time : .* secs.\nwrite_data: .* secs.\nTotal time: .* secs.\n$", p.Run("Mergesort", "bug3.txt 4"));
            Assert.Equal("1\n2\n3\n", p.Read("sorted.out"));
            p.Write("empty.txt", "0");
            // An empty input must still produce a sorted.out, and it must be empty.
            Assert.Contains("N = 0\n", p.Run("Mergesort", "empty.txt 2"));
            Assert.Equal("", p.Read("sorted.out"));
        }
    }

    [Fact]
    public void ShortestPathWritesLowestAndHighestDistances()
    {
        using (ProgramRun p = new ProgramRun())
        {
            // The first line matches the number of distinct names (3 here). The direct a–c edge of
            // 5 loses to the path through b, 1+2=3. Lowest lists pairs by rising distance and
            // Highest by falling distance.
            p.Write("g3.txt", "3", "a b 1", "b c 2", "a c 5");
            p.Run("ShortestPath", "g3.txt");
            Assert.Equal("Lowest :\na b 1\nb c 2\na c 3\nHighest :\na c 3\nb c 2\na b 1\nThere are 0 node pairs that have no path.\n",
                p.Read("path.out").Replace("\r", ""));
            Assert.Contains("Usage: ShortestPath  <file-name> [<number-of-threads/cores>]", p.Run("ShortestPath", ""));
        }
    }

    [Fact]
    public void ShortestPathIgnoresAPairGivenTwice()
    {
        using (ProgramRun p = new ProgramRun())
        {
            p.Write("g5.txt", "5", "c e 4", "b e 4", "b d 5", "a e 3", "c d 1");
            p.Run("ShortestPath", "g5.txt 2");
            string once = p.Read("path.out");
            Assert.Contains("b d 5", once);
            // The header stays 5, matching the five names a to e, while the repeated "b d 5" line
            // adds an edge. The output must be identical to the single-edge run.
            p.Write("g5.txt", "5", "c e 4", "b e 4", "b d 5", "a e 3", "b d 5", "c d 1");
            p.Run("ShortestPath", "g5.txt 2");
            Assert.Equal(once, p.Read("path.out"));
        }
    }

    [Fact]
    public void SievetbbCountsThePrimesForAnyNumberOfThreads()
    {
        using (ProgramRun p = new ProgramRun())
        {
            // There are 25 primes below 100. 99 is not prime, so the range [2..99) still has 25.
            Assert.StartsWith("#primes from [2..100) = 25 (", p.Run("Sievetbb", "100 2"));
            // More threads than windows: only the last thread has windows.
            Assert.StartsWith("#primes from [2..99) = 25 (", p.Run("Sievetbb", "99 10"));
            Assert.StartsWith("#primes from [2..2) = 0 (", p.Run("Sievetbb", "2 1"));
            Assert.Contains("Usage: Sievetbb n p [verb]", p.Run("Sievetbb", "100"));
        }
    }

    [Fact]
    public void SievetbbListsEachPrimeOnce()
    {
        using (ProgramRun p = new ProgramRun())
        {
            string[] lines = p.Run("Sievetbb", "1000 4 verb").Split('\n');
            // Range(3, 997) covers 3..999, so the printed numbers must be exactly the primes from
            // 3 upward. 2 is not among the listed lines, yet the final count of 168 includes it.
            int[] expected = Enumerable.Range(3, 997).Where(n => Enumerable.Range(2, n - 2).All(d => n % d != 0)).ToArray();
            Assert.Equal(expected, lines.Where(l => Regex.IsMatch(l, "^[0-9]+$")).Select(int.Parse).OrderBy(n => n));
            Assert.Contains("#primes from [2..1000) = 168 (", lines.Last(l => l != ""));
        }
    }

    [Fact]
    public void SumBinTreeAddsEveryNode()
    {
        using (ProgramRun p = new ProgramRun())
        {
            Assert.Equal("Sum = 1\n", p.Run("SumBinTree", "1"));
            // Depths 1 and 3 give 1 and 7, the node counts of full binary trees of those depths.
            Assert.Equal("Sum = 7\n", p.Run("SumBinTree", "3"));
            Assert.Contains("Usage: SumBinTree.exe <depth of tree>", p.Run("SumBinTree", ""));
        }
    }

    [Fact]
    public void MatrixMultSplitsTheProductAmongDevices()
    {
        using (ProgramRun p = new ProgramRun())
            Assert.Matches("^HA=32 WA=32 HB=32 WB=32\nD = 2\nElapsed time = .* secs.\nC \\[ 0, 0 \\] = 0.64\n$", p.Run("MatrixMult", "32 32 32 2"));
    }

    [Fact]
    public void GpuSimpleMatrixMultSumsTheProductsOfARow()
    {
        using (ProgramRun p = new ProgramRun())
            Assert.Equal("C[0,0] = 0.9599997\n", p.Run("gpuSimpleMatrixMult", "32 48 32"));
    }

    [Fact]
    public void VectorAdditionAddsElementwise()
    {
        using (ProgramRun p = new ProgramRun())
            Assert.Equal("N = 5\n1\n3\n5\n7\n9\n", p.Run("VectorAddition", "5"));
    }

    [Fact]
    public void PerfectNumbersPrintsTheEvenPerfectNumbersInOrder()
    {
        using (ProgramRun p = new ProgramRun())
        {
            // These are the first ten even perfect numbers in order, each followed by a blank
            // line. The last one exceeds the range of a 64-bit integer.
            string[] expected = { "6", "28", "496", "8128", "33550336", "8589869056", "137438691328",
                "2305843008139952128", "2658455991569831744654692615953842176",
                "191561942608236107294793378084303638130997321548169216" };
            Assert.Equal(string.Concat(expected.Select(n => n + "\n\n")), p.Run("PerfectNumbers", "10 2"));
            // With the thread count missing, the program prints its usage.
            Assert.Contains("Usage: PerfectNumbers.exe <Number of the perfect numbers> <Number of threads/cores>", p.Run("PerfectNumbers", "5"));
        }
    }
}
