using System.Diagnostics;
using Xunit;

namespace Tests;

/// <summary>
/// Runs a built program under mono in a fresh temporary folder, as a user would.
/// </summary>
public abstract class ProgramTest : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(Dir, true);

    protected string Run(string program, params string[] args)
    {
        string output = AppContext.BaseDirectory.TrimEnd('/');
        string configuration = Path.GetFileName(Path.GetDirectoryName(output))!;
        string root = Path.GetFullPath(Path.Combine(output, "../../../.."));
        string folder = Directory.GetDirectories(root, "*_" + program).Single();
        var start = new ProcessStartInfo("mono") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(folder, "bin", configuration, "net48", program + ".exe"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        string text = process.StandardOutput.ReadToEnd();
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0 && error == "", error);
        return text;
    }

    protected string Write(string name, byte[] data)
    {
        string path = Path.Combine(Dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }

    protected byte[] Read(string name) => File.ReadAllBytes(Path.Combine(Dir, name));
}
