using System.Diagnostics;
using System.IO.Compression;

namespace Dravitix.Tests;

/// <summary>The stand-in SDK under stubs/ and the folder where the device stand-in keeps its state.</summary>
static class Stubs
{
    public static readonly string Sdk = FindSdk();

    static string FindSdk()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "stubs", "sdk"))) return Path.Combine(d.FullName, "stubs", "sdk");
        throw new DirectoryNotFoundException("stubs/sdk");
    }

    /// <summary>Points the program at the stand-in SDK the way a user would, through ANDROID_HOME.</summary>
    public static void UseSdk()
    {
        Environment.SetEnvironmentVariable("ANDROID_HOME", Sdk);
        Engine.SdkRoot = Engine.FindSdk()!;
    }

    public static string State(string serial) => Path.Combine(Path.GetTempPath(), "dravitix-stub-devices", serial);

    /// <summary>Starts the device as MainWindow does, up to a finished boot.</summary>
    public static async Task<Connection> StartAsync()
    {
        UseSdk();
        Engine.EnsureDevice();
        var connection = await Engine.StartAndConnectAsync();
        await Engine.WaitForBootAsync(connection, timeout: TimeSpan.FromSeconds(60));
        return connection;
    }

    /// <summary>Runs the adb stand-in directly, for what the program itself never asks.</summary>
    public static string Adb(string serial, params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(Sdk, "platform-tools", "adb")) { RedirectStandardOutput = true };
        foreach (var arg in new[] { "-s", serial }.Concat(args)) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }

    /// <summary>A zip holding the given entries.</summary>
    public static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var (name, data) in entries)
                using (var stream = zip.CreateEntry(name).Open()) stream.Write(data);
        return memory.ToArray();
    }
}
