using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tractor.Tests;

// The loader starts the plug-in once a process, so the next start is a second run of the example
// host on the same config folder: the favorites file and the saved panel position are read at load.
public class NextStartTest
{
    private static string Start(string configPath, string commands)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" \"{configPath}\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        using Process process = Process.Start(start);
        process.StandardInput.Write(commands);
        process.StandardInput.Close();
        string screen = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return screen;
    }

    [Fact]
    public void NextStart_ReadsFavoritesAndPanelPosition()
    {
        string configPath = Path.Combine(Path.GetTempPath(), "tractor-tests", Guid.NewGuid().ToString("N"));
        Start(configPath, "hover lantern1\nkey F8\nstar spawn_point\ndrag 30 -15\nquit\n");
        string screen = Start(configPath, "hover lantern1\nkey F8\nquit\n");
        Directory.Delete(configPath, true);
        Assert.Contains("position: -600, -10 |", screen);
        Assert.Contains("rows: 1-17 of 19\n  ★ 🔑 spawn_point = ", screen);
    }
}
