using System;
using System.IO;
using BepInEx.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tractor.Tests;

// Each test runs in a fresh world with a fresh config folder; the plug-in itself is loaded once a
// process, so its .cfg stays where the first test's loader put it, with every setting put back to
// its default after each test.
public abstract class HostTest : IDisposable
{
    protected readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "tractor-tests", Guid.NewGuid().ToString("N"));
    protected readonly Host Host;

    protected HostTest()
    {
        Host = new Host(ConfigPath);
        Favorites.Load();
    }

    // Runs the commands in turn and returns the last screen.
    protected string Run(params string[] commands)
    {
        string screen = null;
        foreach (string command in commands) screen = Host.Run(command);
        return screen;
    }

    protected string Open(string name) => Run("hover " + name, "key F8");

    public void Dispose()
    {
        Host.World.Destroy();
        Directory.Delete(ConfigPath, true);
        foreach (ConfigEntryBase entry in Host.Config.Values) entry.BoxedValue = entry.DefaultValue;
        Host.Config.Save();
    }
}
