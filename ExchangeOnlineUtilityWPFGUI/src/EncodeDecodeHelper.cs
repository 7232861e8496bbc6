using System.Text;

namespace ExchangeOnlineUtilityWPFGUI;

/// <summary>
/// Keeps secrets out of plain sight in the database: Base64 of the UTF-8 text, reversible, not a
/// protection against anyone who reads the file.
/// </summary>
public static class EncodeDecodeHelper
{
    public static string EncodeString(string value) =>
        value == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    public static string DecodeString(string value) =>
        value == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(value));
}
