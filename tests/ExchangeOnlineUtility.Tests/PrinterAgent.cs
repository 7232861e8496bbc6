using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace ExchangeOnlineUtility.Tests;

/// <summary>
/// The printer stand-in: Debian's snmpd on 127.0.0.1 (free UDP port), community "public", answering
/// the device-ID OID with <c>deviceId</c> (no double quotes in it). The constructor returns once the
/// agent answers and points <c>SnmpClient</c> at it (v2c, "public", Port, 300 ms); with
/// <c>v1Only</c> it answers SNMP v1 alone and SnmpClient is pointed at it with version 1. Usage:
/// <c>using var printer = new PrinterAgent("MFG:Jalrovik;MDL:X1;");</c>. Dispose kills it.
/// </summary>
public sealed class PrinterAgent : IDisposable
{
    public const string DeviceIdOid = ".1.3.6.1.4.1.2699.1.2.1.2.1.1.3.1";
    private readonly string _dir = Directory.CreateTempSubdirectory("snmpd-").FullName;
    private readonly Process _process;

    public PrinterAgent(string deviceId, bool v1Only = false)
    {
        Port = FreePort();
        string config = Path.Combine(_dir, "snmpd.conf");
        string access = v1Only ? "com2sec printer 127.0.0.1 public\ngroup printers v1 printer\nview all included .1\naccess printers \"\" any noauth exact all none none\n" : "rocommunity public 127.0.0.1\n";
        File.WriteAllText(config, $"{access}override {DeviceIdOid} octet_str \"{deviceId}\"\n");
        var start = new ProcessStartInfo("/usr/sbin/snmpd", ["-f", "-Lo", "-C", "-c", config, "-p", Path.Combine(_dir, "pid"), "-M", "/dev/null", "-m", "", $"udp:127.0.0.1:{Port}"])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["SNMP_PERSISTENT_DIR"] = Path.Combine(_dir, "state");
        var output = new StringBuilder();
        _process = Process.Start(start);
        _process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        for (var watch = Stopwatch.StartNew(); ; )
        {
            try
            {
                Messenger.Get(v1Only ? VersionCode.V1 : VersionCode.V2, new IPEndPoint(IPAddress.Loopback, Port), new OctetString("public"), [new Variable(new ObjectIdentifier(DeviceIdOid))], 200);
                break;
            }
            catch (TimeoutException) when (watch.Elapsed < TimeSpan.FromSeconds(10) && !_process.HasExited) { }
            catch (Exception e)
            {
                Dispose();
                lock (output) throw new InvalidOperationException("snmpd did not answer: " + output, e);
            }
        }
        BrinoRia.SnmpClient.Configure(v1Only ? 1 : 2, "public", Port, 300);
    }

    public int Port { get; }

    /// <summary>A UDP port on 127.0.0.1 that nothing listens on (for the no-printer case).</summary>
    public static int FreePort()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint).Port;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill();
            _process.WaitForExit();
        }
        Directory.Delete(_dir, true);
    }
}
