/*
 * Runs the installed mcsc driver from build/bin in a scratch directory. Installed gives each run
 * an environment where MCSHARPPATH points at build and stubs/bin comes first on PATH. One test
 * compiles an MC# source, checks the compiler command line mcsc prints and the .cs file it leaves
 * behind, then runs the result. The others check the banner, and the error text and exit code for
 * each way mcsc refuses to start.
 */
using System.IO;
using Xunit;

/// <summary>
/// mcsc, the MC# compiler driver, run from the MC# installation that the build lays out in build/.
/// </summary>
public class McscTests
{
    static readonly string Mcsc = Path.Combine(ProgramRun.Root, "build", "bin", "mcsc.exe");

    static ProgramRun Installed()
    {
        ProgramRun p = new ProgramRun();
        p.Environment["MCSHARPPATH"] = Path.Combine(ProgramRun.Root, "build");
        // Prepending stubs/bin means any program mcsc starts by name is looked up there before the
        // rest of PATH.
        p.Environment["PATH"] = Path.Combine(ProgramRun.Root, "stubs", "bin") + ":" + System.Environment.GetEnvironmentVariable("PATH");
        return p;
    }

    [Fact]
    public void McscCompilesAProgramThatRunsOnTheRuntime()
    {
        using (ProgramRun p = Installed())
        {
            File.Copy(Path.Combine(ProgramRun.Root, "010_part", "src", "LineSumSeq.cs"), Path.Combine(p.Dir, "LineSum.mcs"));
            string output = p.Exec(Mcsc, "LineSum.mcs -out:LineSum.exe");
            // The printed command line must reference build/lib/mcsharp.dll by absolute path, the
            // first of a comma-separated reference list.
            Assert.Contains("gmcs /r:\"" + Path.Combine(ProgramRun.Root, "build", "lib", "mcsharp.dll") + ",", output);
            Assert.True(File.Exists(Path.Combine(p.Dir, "LineSum.cs")));
            // MONO_PATH is set only now, so the compile step above runs without it.
            p.Environment["MONO_PATH"] = Path.Combine(ProgramRun.Root, "build", "lib");
            Assert.Equal("Line 0 summa = 3\nLine 1 summa = 6\nLine 2 summa = 9\n", p.Exec(Path.Combine(p.Dir, "LineSum.exe"), "3"));
        }
    }

    [Fact]
    public void McscPrintsItsUsageAndVersion()
    {
        using (ProgramRun p = Installed())
        {
            Assert.StartsWith("MC# Compiler, v. 3.0.0.0\nUsage:\n", p.Exec(Mcsc, ""));
            Assert.Equal("MC# Compiler, v. 3.0.0.0\n", p.Exec(Mcsc, "--version"));
        }
    }

    [Fact]
    public void McscStopsWithoutMcsharppathOrInput()
    {
        using (ProgramRun p = Installed())
        {
            Assert.StartsWith("Error! Can't find file " + Path.Combine(p.Dir, "missing.mcs") + "\n", p.Exec(Mcsc, "missing.mcs"));
            // A missing input file gives exit code 2. A missing MCSHARPPATH gives 1, even though
            // the input is also missing, so the variable is checked first.
            Assert.Equal(2, p.ExitCode);
            p.Environment["MCSHARPPATH"] = null;
            Assert.StartsWith("Error! Environment variable $MCSHARPPATH is no set!\n", p.Exec(Mcsc, "missing.mcs"));
            Assert.Equal(1, p.ExitCode);
        }
    }
}
