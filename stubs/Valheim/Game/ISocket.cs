// Stand-in for Valheim's ISocket: one network connection carrying whole ZPackages.
public interface ISocket
{
    bool IsConnected();

    void Send(ZPackage pkg);

    // Next received package, or null when none is waiting.
    ZPackage Recv();

    // On the server: the platform id of the client (e.g. "Steam_76561198000000001").
    string GetHostName();

    string GetEndPointString();

    bool IsHost();

    void Close();

    void Dispose();
}
