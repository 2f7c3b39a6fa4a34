/// <summary>
/// Holds one parsed release (number, size, hash, signed envelope, cleanup flag) and builds its feed
/// path from the number.
/// </summary>
internal sealed class Release
{
    public long Number;
    public long Size;
    public string Hash;
    public byte[] Envelope;
    public bool CleanupPending;

    public string RelativePath
    {
        get
        {
            return "releases/" + Number.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/Femur.exe";
        }
    }
}
