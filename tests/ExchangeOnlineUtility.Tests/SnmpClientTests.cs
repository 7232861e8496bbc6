/*
 * Each case starts a snmpd agent that answers with the given device ID; the agent's constructor
 * also points SnmpClient at its port. The test then checks what GetEntMfg reads over loopback,
 * including the case where no agent answers.
 */
using System.Diagnostics;
using System.Net;
using BrinoRia;
using Xunit;

namespace ExchangeOnlineUtility.Tests;

public class SnmpClientTests
{
    /// <summary>
    /// An MFG or MANUFACTURER tag yields its value. No such tag, or an MFG tag with no closing
    /// semicolon, yields "".
    /// </summary>
    [Theory]
    [InlineData("MFG:Jalrovik;MDL:X;", "Jalrovik")]
    [InlineData("MANUFACTURER:UTAX;MDL:Y;", "UTAX")]
    [InlineData("MDL:X1;CMD:PCL;", "")]
    [InlineData("MDL:X1;MFG:Jalrovik", "")]
    public void GetEntMfgReadsTheManufacturerTag(string deviceId, string expected)
    {
        using var printer = new PrinterAgent(deviceId);
        Assert.Equal(expected, SnmpClient.GetEntMfg(IPAddress.Loopback));
    }

    [Fact]
    public void ConfiguredVersion1ReachesAV1OnlyPrinter()
    {
        using var printer = new PrinterAgent("MFG:Jalrovik;MDL:V1;", v1Only: true);
        Assert.Equal("Jalrovik", SnmpClient.GetEntMfg(IPAddress.Loopback));
    }

    [Fact]
    public void GetEntMfgIsEmptyWithoutAgent()
    {
        // FreePort gives a port with no listener, and 300 ms is the configured timeout. The 1500
        // ms bound checks that the call gives up near that timeout.
        SnmpClient.Configure(2, "public", PrinterAgent.FreePort(), 300);
        var watch = Stopwatch.StartNew();
        Assert.Equal("", SnmpClient.GetEntMfg(IPAddress.Loopback));
        Assert.InRange(watch.ElapsedMilliseconds, 0, 1500);
    }
}
