/*
 * Checks the Logger's level filter, its Log call with a formatter, and the rule that turns a
 * requested name into a log file name. It also checks how an oversized log is rotated into five
 * numbered backups. Most tests use a unique logger name so their log files do not meet.
 */
using BrinoRia;
using BrinoRia.Enums;
using Xunit;

namespace ExchangeOnlineUtility.Tests;

public class LoggerTests
{
    /// <summary>
    /// "t" plus the first 12 hex digits of a GUID gives each test its own logger name and so its
    /// own log file.
    /// </summary>
    private static string Unique() => "t" + Guid.NewGuid().ToString("N")[..12];

    [Fact]
    public void LevelFilterDropsMoreVerboseEntries()
    {
        var logger = new Logger(Unique());
        // Written before any level is set, this entry is still absent at the end, so the default
        // level already drops Debug while it keeps Information.
        logger.LogDebug("debug-entry");
        logger.LogInformation("info-entry");
        // From here on Warning is dropped and Error is kept. The entries written earlier stay in
        // the file.
        logger.SetLoggingLevel(LogLevels.Error);
        logger.LogWarning("warning-entry");
        logger.LogError("error-entry");
        string text = File.ReadAllText(logger.LogLocation);
        Assert.DoesNotContain("debug-entry", text);
        Assert.Contains("info-entry", text);
        Assert.DoesNotContain("warning-entry", text);
        Assert.Contains("error-entry", text);
    }

    [Fact]
    public void LogWithoutExceptionWritesTheFormattedMessage()
    {
        var logger = new Logger(Unique());
        // With a null exception, the formatter's result ("state-entry", the state itself) is what
        // reaches the file.
        logger.Log(LogLevels.Information, "state-entry", null, (state, exception) => state);
        Assert.Contains("state-entry", File.ReadAllText(logger.LogLocation));
    }

    [Theory]
    [InlineData("sync.txt", "sync.log")]
    [InlineData("a.b.c", "a.log")]
    [InlineData("x.log", "x.log")]
    [InlineData(null, "current.log")]
    [InlineData("", "current.log")]
    public void SetLogFileNameAppliesTheNameRule(string? name, string expected)
    {
        // The cases show the rule. The part after the first dot is replaced by ".log", as in
        // "a.b.c" giving "a.log". A name already ending in ".log" is kept. Null or empty keeps the
        // logger's current name, here "current".
        var logger = new Logger("current");
        logger.SetLogFileName(name);
        Assert.Equal(expected, Path.GetFileName(logger.LogLocation));
    }

    [Fact]
    public void LogPast20MBIsMovedToOneOfFiveBackups()
    {
        string name = Unique();
        var logger = new Logger(name);
        string live = logger.LogLocation;
        // The library joins the backup path with a backslash, also on Linux.
        string Backup(int n) => $"{Path.GetDirectoryName(live)}\\{name}_prev{n}.log";
        for (int i = 0; i < 6; i++)
        {
            using (var stream = File.Create(live))
                stream.SetLength(20971521 + i);
            // Every pass must leave a live log holding the new entry, so the oversized file is
            // moved away before this entry is written.
            logger.LogInformation("fresh-entry");
            Assert.Contains("fresh-entry", File.ReadAllText(live));
        }
        // The sixth rotation reuses the first backup's slot.
        Assert.Equal(new long[] { 20971526, 20971522, 20971523, 20971524, 20971525 }, Enumerable.Range(0, 5).Select(n => new FileInfo(Backup(n)).Length));
        // Only the backups are removed here. The live log stays in the log directory.
        Enumerable.Range(0, 5).ToList().ForEach(n => File.Delete(Backup(n)));
    }
}
