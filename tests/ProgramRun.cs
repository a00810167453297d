using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Starts a built program as a user does: mono build/programs/Name.exe args, in a temp folder.
/// </summary>
public class ProgramRun : IDisposable
{
    public static readonly string Root = FindRoot();

    public readonly string Dir = Path.Combine(Path.GetTempPath(), "mcs-test-" + Guid.NewGuid().ToString("N"));

    public ProgramRun()
    {
        Directory.CreateDirectory(Dir);
    }

    public void Dispose()
    {
        Directory.Delete(Dir, true);
    }

    static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "ProofsAndAlgorithms.sln")))
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        return dir;
    }

    /// <summary>
    /// Writes a file of the given lines into the working folder.
    /// </summary>
    public void Write(string name, params string[] lines)
    {
        File.WriteAllText(Path.Combine(Dir, name), string.Join("\n", lines) + "\n");
    }

    public string Read(string name)
    {
        return File.ReadAllText(Path.Combine(Dir, name));
    }

    /// <summary>
    /// Runs the program to its end and returns what it printed.
    /// </summary>
    public string Run(string name, string args)
    {
        Process p = Start(name, args);
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60000), name + " did not end");
        return output.Replace("\r", "");
    }

    public Process Start(string name, string args)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono",
            "\"" + Path.Combine(Root, "build", "programs", name + ".exe") + "\" " + args);
        start.WorkingDirectory = Dir;
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.RedirectStandardInput = true;
        return Process.Start(start);
    }
}
