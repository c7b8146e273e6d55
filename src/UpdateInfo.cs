/*
 * One published build as the update server's manifest describes it: its version and build number,
 * the size of its zip in bytes, release notes, where the zip lives (relative to the manifest or
 * absolute) and, when given, the zip's SHA-256 in hex. The install folder's build.json holds the
 * same fields for the build that is installed.
 */
namespace ZaltaNia;

public sealed class UpdateInfo
{
    public string Version = "";
    public int Build;
    public long Size;
    public string Notes = "";
    public string Url = "build.zip";
    public string Sha256 = "";
}
