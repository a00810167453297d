// Stand-in for the MC# translator (mcsharp-compiler.exe), which is a whole compiler: it copies the
// .mcs file unchanged to the .cs file, so a program written in plain C# against the runtime
// passes through to the C# compiler.
using System.IO;

public class McSharpCompiler
{
    /// <summary>
    /// mcsharp-compiler.exe input.mcs output.cs
    /// </summary>
    public static void Main(string[] args)
    {
        File.Copy(args[0], args[1], true);
    }
}
