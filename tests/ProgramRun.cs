using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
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
    /// Environment variables set for the runs; a null value removes one.
    /// </summary>
    public readonly Dictionary<string, string> Environment = new Dictionary<string, string>();

    /// <summary>
    /// The exit code of the last run.
    /// </summary>
    public int ExitCode;

    /// <summary>
    /// Runs the program to its end and returns what it printed. A program that waits for a key
    /// gets Enter once it has printed linesBeforeKey lines, as a user at the console gives it.
    /// </summary>
    public string Run(string name, string args, int linesBeforeKey = -1)
    {
        return Exec(Path.Combine(Root, "build", "programs", name + ".exe"), args, linesBeforeKey);
    }

    /// <summary>
    /// Runs mono exe args in the working folder, as Run does.
    /// </summary>
    public string Exec(string exe, string args, int linesBeforeKey = -1)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
        start.WorkingDirectory = Dir;
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.RedirectStandardInput = true;
        foreach (KeyValuePair<string, string> v in Environment)
            if (v.Value == null)
                start.EnvironmentVariables.Remove(v.Key);
            else
                start.EnvironmentVariables[v.Key] = v.Value;
        Process p = Process.Start(start);
        StringBuilder output = new StringBuilder();
        int lines = 0;
        Thread reader = new Thread(() =>
        {
            for (string line; (line = p.StandardOutput.ReadLine()) != null; )
                lock (output)
                {
                    output.Append(line.Replace("\r", "")).Append('\n');
                    lines++;
                    Monitor.PulseAll(output);
                }
        });
        reader.Start();
        if (linesBeforeKey >= 0)
        {
            lock (output)
                while (lines < linesBeforeKey && Monitor.Wait(output, 60000)) { }
            // Mono's Console.ReadKey does not wait when input is redirected, so the program may
            // have ended already.
            try
            {
                p.StandardInput.WriteLine();
                p.StandardInput.Close();
            }
            catch (IOException)
            {
            }
        }
        else
            p.StandardInput.Close();
        if (!p.WaitForExit(60000))
        {
            p.Kill();
            Assert.Fail(exe + " " + args + " did not end; it printed:\n" + output);
        }
        reader.Join();
        ExitCode = p.ExitCode;
        return output.ToString();
    }
}
