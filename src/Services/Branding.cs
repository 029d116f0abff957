/*
 * Holds fixed product text and contact values, and derives a mail link with an escaped subject and
 * the upload-devices page address by plain concatenation.
 */
namespace BrireTo.UploadUtility.Services;

public static class Branding
{
    public const string ProductName = "BrireTo Upload Utility";
    public const string WebsiteUrl = "https://www.tacho-portal.example";
    public const string UploadDevicesPath = "/account/upload-devices";
    public const string SupportEmail = "support@tacho-portal.example";

    public static string SupportMailto =>
        $"mailto:{SupportEmail}?subject={Uri.EscapeDataString("BrireTo Upload Utility help")}";

    public static string WebsiteUploadDevicesUrl => $"{WebsiteUrl}{UploadDevicesPath}";
}
