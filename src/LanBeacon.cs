/*
 * Announces this machine on the local network by broadcasting a small JSON beacon over UDP every
 * two seconds. Start picks one LAN IPv4 address through FirstLanIp and IsUsableLanIp, opens a
 * broadcast-enabled socket, and runs LoopAsync with a message built once at loop start. Stop
 * cancels the loop and disposes the socket. All state is static, so there is one beacon per
 * process.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JudgeMonitor.Services;

/// <summary>
/// 裁判端「存在信标」：把本机作为可收推接收端，用 UDP 把自己广播到局域网，
/// 让摄录端在同网段自动发现。
///
/// 信标格式（UDP 端口 <see cref="BeaconPort"/>，JSON 文本）：
///   {"role":"liverec-recv","url":"http://192.168.1.13:8080","port":8080,"name":"裁判端","v":"1"}
/// </summary>
public static class LanBeacon
{
    public const int BeaconPort = 6091;
    private static string _name = "裁判端";
    private static UdpClient? _sock;
    private static CancellationTokenSource? _cts;
    private static Task? _loop;

    /// <summary>当前是否在广播（启动了才为 true）。</summary>
    public static bool Running { get; private set; }

    public static string Name
    {
        get => _name;
        // Blank names fall back to the default and others are trimmed; Start later replaces this
        // with the configured name.
        set => _name = string.IsNullOrWhiteSpace(value) ? "裁判端" : value.Trim();
    }

    public static void Start()
    {
        // A second Start while running does nothing, so picking up a new address or name needs
        // Stop first.
        if (Running) return;
        _name = string.IsNullOrWhiteSpace(AppConfig.Current.RecvName) ? "裁判端" : AppConfig.Current.RecvName;
        var ip = FirstLanIp();
        if (ip == null) return;       // 没有可用网卡，不广播
        try
        {
            // If the socket cannot be created, Running stays false and nothing is sent.
            _sock = new UdpClient();
            _sock.EnableBroadcast = true;
        }
        catch { _sock = null; return; }
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        Running = true;
        _loop = Task.Run(() => LoopAsync(ip, ct));
    }

    public static void Stop()
    {
        // Running is cleared at once, and the loop exits when its pending delay sees the
        // cancellation.
        try { _cts?.Cancel(); } catch { }
        try { _sock?.Dispose(); } catch { }
        _sock = null;
        _cts = null;
        Running = false;
    }

    private static async Task LoopAsync(IPAddress ip, CancellationToken ct)
    {
        int port = AppConfig.Current.LiverecPort;
        // The port comes from LiverecPort and the name goes through JsonStr; the payload stays
        // fixed for the life of this loop.
        var body = "{\"role\":\"liverec-recv\",\"url\":\"http://" + ip + ":" + port + "\",\"port\":" + port + ",\"name\":" + JsonStr(_name) + ",\"v\":\"1\"}";
        byte[] payload = Encoding.UTF8.GetBytes(body);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Sent to BeaconAddress (by default the limited broadcast address, so every host on
                // the segment can receive it); send errors are ignored and the send repeats after 2 s.
                await _sock!.SendAsync(payload, payload.Length, AppConfig.Current.BeaconAddress, BeaconPort).ConfigureAwait(false);
            }
            catch { }
            try { await Task.Delay(2000, ct).ConfigureAwait(false); } catch { break; }
        }
    }

    /// <summary>挑本机可用的 IPv4，优先私有网段；都没有私有的才退到其它可用地址。</summary>
    private static IPAddress? FirstLanIp()
    {
        try
        {
            var all = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName())
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
            // The first pass returns the first usable private address, and the second accepts any
            // usable one, in the order DNS reports them.
            foreach (var a in all)
                if (IsUsableLanIp(a, out var isPrivate) && isPrivate) return a;
            foreach (var a in all)
                if (IsUsableLanIp(a, out _)) return a;
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Escapes only backslashes and double quotes for embedding in the JSON text.
    /// </summary>
    private static string JsonStr(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>过滤规则：
    ///   1. 127.x / 169.254.x（链路本地）/ 0.x 排除
    ///   2. 192.168.99.0/24（WSL 虚拟）排除
    ///   3. 100.64-127.x（CGNAT）排除
    ///   4. 其余可用；192.168.x / 10.x / 172.16-31.x 标为私有
    /// </summary>
    internal static bool IsUsableLanIp(IPAddress a, out bool isPrivate)
    {
        // Reads the four octets; FirstLanIp passes IPv4 addresses only.
        var b = a.GetAddressBytes();
        isPrivate = false;
        if (b[0] == 127 || (b[0] == 169 && b[1] == 254) || b[0] == 0) return false;
        if (b[0] == 192 && b[1] == 168 && b[2] == 99) return false;           // WSL 虚拟
        if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false;               // CGNAT
        // Example: 172.20.x.x is private, 172.32.x.x is usable but not private, and 100.70.x.x was
        // already rejected as CGNAT.
        isPrivate = (b[0] == 192 && b[1] == 168) || b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31);
        return true;
    }
}
