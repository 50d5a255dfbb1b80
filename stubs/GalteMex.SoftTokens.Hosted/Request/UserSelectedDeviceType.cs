// Stand-in for the device types of the GalteMex.SoftTokens.Hosted provisioning library.
namespace GalteMex.SoftTokens.Hosted.Request
{
    public enum UserSelectedDeviceType { Unknown, iOS, BlackBerry, Windows, Android, Java, Other }
}
