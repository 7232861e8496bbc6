/*
 * Plain settings classes for the app environment and culture, a local database connection string,
 * and SNMP values whose version, port and timeout may be null.
 */
namespace ExchangeOnlineUtilityWPFGUI.Settings;

public class AppSettings
{
    public string Environment { get; set; }
    public string Culture { get; set; }
}

public class ConnectionStrings
{
    public string LocalDataBase { get; set; }
}

public class SnmpSettings
{
    public int? Version { get; set; }
    public int? Port { get; set; }
    public string Community { get; set; }
    public int? Timeout { get; set; }
}
