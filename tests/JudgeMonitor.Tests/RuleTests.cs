/*
 * Covers rules that need no database: which addresses LanBeacon accepts, what it broadcasts to the
 * configured beacon address, and the hot/critical thresholds and text of a CloudStatusService
 * snapshot.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using JudgeMonitor.Services;
using Xunit;

namespace JudgeMonitor.Tests;

public sealed class RuleTests
{
    [Theory]
    [InlineData("127.0.0.1", false, false)]
    [InlineData("169.254.3.4", false, false)]
    [InlineData("0.1.2.3", false, false)]
    [InlineData("192.168.99.7", false, false)]
    [InlineData("100.70.1.1", false, false)]
    [InlineData("192.168.1.13", true, true)]
    [InlineData("10.2.3.4", true, true)]
    [InlineData("172.31.0.1", true, true)]
    [InlineData("172.32.0.1", true, false)]
    public void LanBeacon_IsUsableLanIp(string ip, bool usable, bool isPrivate)
    {
        Assert.Equal(usable, LanBeacon.IsUsableLanIp(IPAddress.Parse(ip), out var priv));
        Assert.Equal(isPrivate, priv);
    }

    [Fact]
    public async Task LanBeacon_SendsToBeaconAddress()
    {
        using var env = new TestEnv();
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, LanBeacon.BeaconPort));
        LanBeacon.Start();
        try
        {
            Assert.True(LanBeacon.Running, "no usable LAN address on this machine");
            var got = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
            var b = JsonDocument.Parse(Encoding.UTF8.GetString(got.Buffer)).RootElement;
            Assert.Equal("liverec-recv", b.GetProperty("role").GetString());
            Assert.Equal(8080, b.GetProperty("port").GetInt32());
            Assert.Equal("裁判端", b.GetProperty("name").GetString());
        }
        finally { LanBeacon.Stop(); }
    }

    [Fact]
    public void CloudStatusSnap_HotAndCritical()
    {
        // A CPU of 85 is hot at an 80 limit but not critical at 95. A memory of 91 alone is enough
        // to make it hot. Offline snapshots are never hot or critical and show "--".
        var s = new CloudStatusService.Snap { Online = true, Cpu = 85, Mem = 40 };
        Assert.True(s.IsHot(80, 90));
        Assert.False(s.IsCritical(95));
        Assert.Equal("85%", s.CpuText);
        s.Cpu = 96;
        Assert.True(s.IsCritical(95));
        s.Cpu = 10; s.Mem = 91;
        Assert.True(s.IsHot(80, 90));
        s.Online = false;
        Assert.False(s.IsHot(80, 90));
        Assert.False(s.IsCritical(5));
        Assert.Equal("--", s.MemText);
    }
}
