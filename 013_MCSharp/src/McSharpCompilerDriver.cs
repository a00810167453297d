using System.IO;
using System.Text;
using System.Collections;
using System;
using System.Reflection;
using System.Diagnostics;

using MCSharp;

/// <summary>
/// MC# Compiler, v. 3.0 - A compiler of MC# language to C#/OpenCL language.
/// </summary>
public class McSharpCompilerDriver   // MC# compiler
{
    public static void Usage()
    {
        System.Console.WriteLine("MC# Compiler, v. " + Assembly.GetExecutingAssembly().GetName().Version);
        System.Console.WriteLine("Usage:");
        System.Console.WriteLine(" mcsc filename1.mcs ... filenamen.mcs [-o fileout] [/mcs options]");
    }

    /// <summary>
    /// Entry point function
    /// </summary>
    /// <param name="args">program commands arguments</param>
    public static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            Usage();
            return;
        }
        // Only a lone "-version" or "--version" prints the version; mixed with other arguments it
        // is forwarded to the compiler.
        if (args.Length == 1)
        {
            if (args[0]=="-version" || args[0]=="--version")
            {
                System.Console.WriteLine("MC# Compiler, v. " + Assembly.GetExecutingAssembly().GetName().Version);
                return;
            }
        }
        string GMCS_Args = "";
        // Every translator and library path is built from this variable, so running without it is
        // fatal (exit code 1).
        string MCSHARPPATH = System.Environment.GetEnvironmentVariable("MCSHARPPATH");
        if (MCSHARPPATH==null)
        {
            System.Console.WriteLine("Error! Environment variable $MCSHARPPATH is no set!");
            System.Console.WriteLine("       It must contain the full path to MC# installation folder!");
            System.Environment.Exit(1);
        }

        ArrayList mcsfiles = new ArrayList();   // holds the list of MC# files that need to be compiled
        ArrayList out_mcsfiles = new ArrayList();   // holds the list of C# files produced from them

        // First sort the arguments - figure out where are the ".mcs" files, we need to compile them to C# first
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].EndsWith(".mcs"))   // add it to the list of files to be compiled
            {
                mcsfiles.Add(args[i]);
            }
            else
            {
                // Every non-.mcs argument, including "-o fileout", is forwarded to the C# compiler
                // in its original order, space separated and without re-quoting, so arguments
                // containing spaces are split apart.
                GMCS_Args += args[i]+" ";
            }
        }

        string currentDirectory = Environment.CurrentDirectory;
        // Ensure a trailing separator so file names can be appended directly.
        if (!currentDirectory.EndsWith("" + Path.DirectorySeparatorChar))
            currentDirectory += Path.DirectorySeparatorChar;

        // after we've extracted the list of .mcs files, we need to compile them to .cs files
        foreach (string s in mcsfiles)
        {
            // Compile each .mcs file to .cs
            string mcscArgs = MCSHARPPATH + Path.DirectorySeparatorChar +  "bin" + Path.DirectorySeparatorChar + "mcsharp-compiler.exe ";
            string inputfile = s;
            // Only a leading "/" counts as absolute, so relative names get the working directory
            // prepended to hand the translator a full path.
            if (!inputfile.StartsWith("/"))
                inputfile = currentDirectory + inputfile;
            mcscArgs += "\"" + inputfile + "\" ";       // input file
            // Assumes the name ends in ".mcs" (4 characters), which the argument loop guarantees;
            // e.g. "/home/a/prog.mcs" becomes "/home/a/prog.cs". The input is already absolute
            // here, so the next check never fires.
            string outputfile = inputfile.Substring(0, inputfile.Length-4) + ".cs";   // should remove the ".mcs" and add ".cs" in the end
            if (!outputfile.StartsWith("/"))
                outputfile = currentDirectory + outputfile;
            mcscArgs += "\"" + outputfile + "\"";   // output file
            // Record the output now, before the existence check, so the C# compiler gets the files
            // in command-line order.
            out_mcsfiles.Add(outputfile);

            // A missing input ends the whole run with exit code 2, and no later files are
            // translated.
            if (!File.Exists(inputfile))
            {
                System.Console.WriteLine("Error! Can't find file "+inputfile);
                System.Environment.Exit(2);
            }

            // MC# compiler start
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = "mono";
            start.Arguments = mcscArgs;
            start.UseShellExecute = false;
            Process process = Process.Start(start);
            // The translator's exit code is not checked, so the C# compiler runs even after a
            // failed translation.
            process.WaitForExit();
        } // end foreach (string s in mcsfiles)

        // Now start the GMCS (the C# GPGPU-enabled version) compiler

        StringBuilder GMCS_OtherArgs = new StringBuilder();
        // The three library paths are joined by commas inside one quoted /r: option, so a path
        // with spaces stays a single argument.
        GMCS_OtherArgs.Append("/r:\"");
        GMCS_OtherArgs.Append(MCSHARPPATH);
        GMCS_OtherArgs.Append(Path.DirectorySeparatorChar);
        GMCS_OtherArgs.Append("lib");
        GMCS_OtherArgs.Append(Path.DirectorySeparatorChar);
        GMCS_OtherArgs.Append("mcsharp.dll");
        GMCS_OtherArgs.Append(",");
        GMCS_OtherArgs.Append(MCSHARPPATH);
        GMCS_OtherArgs.Append(Path.DirectorySeparatorChar);
        GMCS_OtherArgs.Append("gpu");
        GMCS_OtherArgs.Append(Path.DirectorySeparatorChar);
        GMCS_OtherArgs.Append("lib");
        GMCS_OtherArgs.Append(Path.DirectorySeparatorChar);
        GMCS_OtherArgs.Append("GPU.NET.dll");
        GMCS_OtherArgs.Append(",");
        GMCS_OtherArgs.Append(MCSHARPPATH);
        GMCS_OtherArgs.Append(Path.DirectorySeparatorChar);
        GMCS_OtherArgs.Append("gpu");
        GMCS_OtherArgs.Append(Path.DirectorySeparatorChar);
        GMCS_OtherArgs.Append("lib");
        GMCS_OtherArgs.Append(Path.DirectorySeparatorChar);
        GMCS_OtherArgs.Append("GPUMath.dll");
        GMCS_OtherArgs.Append("\" ");       // add the 3 mcsharp DLLs to GMCS` references
        // Forwarded options come before the generated .cs files.
        GMCS_OtherArgs.Append(GMCS_Args);   // extra arguments to mcsc
        GMCS_OtherArgs.Append(" ");
        foreach (string s in out_mcsfiles)
        {
            GMCS_OtherArgs.Append("\"");
            GMCS_OtherArgs.Append(s);
            GMCS_OtherArgs.Append("\" ");
        }
        ProcessStartInfo GMCS_start = new ProcessStartInfo();
        GMCS_start.FileName = "gmcs";
        GMCS_start.Arguments = GMCS_OtherArgs.ToString();
        GMCS_start.UseShellExecute = false;
        System.Console.WriteLine(GMCS_start.FileName + " " + GMCS_start.Arguments);
            // GMCS compiler start
        Process GMCS_process = Process.Start(GMCS_start);
        // The driver's own exit code stays 0 whatever the C# compiler returns.
        GMCS_process.WaitForExit();
    }
}
