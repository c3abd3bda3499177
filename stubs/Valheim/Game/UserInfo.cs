// Stand-in for Valheim's UserInfo: the sender of a chat line (display name + platform user id),
// sent as an RPC parameter.
using Splatform;

public class UserInfo : ISerializableParameter
{
    public string Name;
    public PlatformUserID UserId;

    public static UserInfo GetLocalUser() => ZNet.GetLocalUserInfo();

    public string GetDisplayName() => Name;

    public void Serialize(ref ZPackage pkg)
    {
        pkg.Write(Name ?? "");
        pkg.Write(UserId.ToString());
    }

    public void Deserialize(ref ZPackage pkg)
    {
        Name = pkg.ReadString();
        UserId = new PlatformUserID(pkg.ReadString());
    }
}
