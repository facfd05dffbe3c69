using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The plugin keeps static state and Harmony patches are per process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PinVentory.Tests;

/// <summary>Runs the example host as a child process, as a player would, on a folder of its own.</summary>
internal static class Host
{
    private static readonly string Program = Path.Combine(System.AppContext.BaseDirectory, "PinVentory.Example.dll");

    /// <summary>A new folder with the settings file (lines of the PinVentory .cfg) if any.</summary>
    internal static string Folder(string settings = null)
    {
        string dir = Directory.CreateTempSubdirectory("pinventory").FullName;
        Directory.CreateDirectory(ConfigPath(dir));
        if (settings != null) File.WriteAllText(Path.Combine(ConfigPath(dir), "com.zenroVel.PinVentory.cfg"), settings);
        return dir;
    }

    internal static string ConfigPath(string dir) => Path.Combine(dir, "BepInEx", "config");

    /// <summary>Everything the host printed for the actions, one a line.</summary>
    internal static string Run(string dir, string actions, string args = "")
    {
        var start = new ProcessStartInfo("dotnet", $"\"{Program}\" --dir \"{dir}\" {args}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using Process host = Process.Start(start);
        var errors = host.StandardError.ReadToEndAsync();
        host.StandardInput.Write(actions.Replace("\r", ""));
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        Assert.True(host.ExitCode == 0 && errors.Result.Length == 0, output + errors.Result);
        return output;
    }

    /// <summary>What a "show" (the last one unless counted from 0) printed for the 1-based slot.</summary>
    internal static string Slot(string output, int slot, int show = -1)
    {
        var lines = output.Split('\n').Where(l => l.StartsWith($"slot {slot} (")).ToList();
        return lines[show < 0 ? lines.Count - 1 : show].Split("): ", 2)[1].Trim();
    }

    /// <summary>How many of the item the last "show" listed, over all slots.</summary>
    internal static int Total(string output, string item) =>
        Enumerable.Range(1, 32).Select(s => Slot(output, s)).Where(l => l.StartsWith(item + " x"))
            .Sum(l => int.Parse(l.Split(' ')[1].Substring(1)));
}
