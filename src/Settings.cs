using System;
using System.Text;

internal static class Settings
{
    public static readonly string Feed = Encoding.UTF8.GetString(Convert.FromBase64String(""));
    public static readonly string PublicKey = Encoding.UTF8.GetString(Convert.FromBase64String(""));
    public static readonly string HttpsPin = Encoding.UTF8.GetString(Convert.FromBase64String(""));
    public static readonly string GameHost = Encoding.UTF8.GetString(Convert.FromBase64String(""));
    public const int GamePort = 25112;
    public const int AccountPort = 25113;
    public const bool LocalTest = false;
    public static readonly string GameCertificate = Encoding.UTF8.GetString(Convert.FromBase64String(""));
}
