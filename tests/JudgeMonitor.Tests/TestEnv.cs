using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using JudgeMonitor.Services;
using Xunit;

// AppConfig.Current is shared by every service, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JudgeMonitor.Tests;

/// A fresh config in its own temp folder; every path the services write goes below it.
public sealed class TestEnv : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "jm-test-" + Guid.NewGuid().ToString("N"));
    public AppConfig Cfg { get; }

    public TestEnv()
    {
        Directory.CreateDirectory(Dir);
        // LocalApplicationData (startup.log) also goes below the temp folder, never the user's home;
        // it must exist, or GetFolderPath gives "" and the log lands in the working folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Dir, "data")).FullName);
        Cfg = AppConfig.Load(Path.Combine(Dir, "config.json"));
        Cfg.RecvRoot = Path.Combine(Dir, "recv");
        Cfg.BeaconAddress = "127.0.0.1";
    }

    /// A posted payload: mid and any other fields.
    public static Dictionary<string, string> Mid(string mid, params (string k, string v)[] more)
    {
        var d = new Dictionary<string, string> { ["mid"] = mid };
        foreach (var (k, v) in more) d[k] = v;
        return d;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// Starts stubs/CloudServer in-process on a free loopback port; its store lies below Dir.
    public async Task<string> StartStandInAsync(params string[] args)
    {
        string url = "http://127.0.0.1:" + FreePort();
        _standIn = CloudServer.StandIn.Build(["--urls", url, "--Store", Path.Combine(Dir, "store"), .. args]);
        await _standIn.StartAsync();
        return url;
    }

    private Microsoft.AspNetCore.Builder.WebApplication? _standIn;

    public void Dispose()
    {
        _standIn?.StopAsync().Wait();
        try { Directory.Delete(Dir, true); } catch { }
    }
}

/// OpenCV's native runtime is served for x64 only.
public sealed class X64FactAttribute : FactAttribute
{
    public X64FactAttribute()
    {
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64) Skip = "OpenCV 原生库只有 x64 版本";
    }
}
