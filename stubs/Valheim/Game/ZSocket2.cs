// Stand-in for Valheim's ZSocket2 (TCP socket) and the platform transport under it: loopback TCP
// with length-prefixed frames. A client's first frame is its platform id (as Steam networking
// knows the remote user), so a server-side socket's host name is the client's platform id.
// Frames are read on a background thread into a queue; Recv() is called on the main thread.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class ZSocket2 : ISocket
{
    private const int MaxFrame = 64 * 1024 * 1024;

    private TcpClient m_socket;
    private NetworkStream m_stream;
    private TcpListener m_listener;
    private string m_hostName = "";
    private volatile bool m_closed;
    private readonly object m_sendLock = new object();
    private readonly ConcurrentQueue<ZPackage> m_pkgQueue = new ConcurrentQueue<ZPackage>();
    private readonly ConcurrentQueue<ZSocket2> m_acceptQueue = new ConcurrentQueue<ZSocket2>();

    private ZSocket2()
    {
    }

    // Client side: connects and announces the local platform id.
    public static ZSocket2 Connect(string host, int port, string localPlatformId)
    {
        var client = new TcpClient();
        client.NoDelay = true;
        client.Connect(host, port);
        var socket = new ZSocket2 { m_socket = client, m_stream = client.GetStream() };
        socket.m_hostName = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
        WriteFrame(socket.m_stream, Encoding.UTF8.GetBytes(localPlatformId ?? ""));
        socket.StartReader();
        return socket;
    }

    // Server side: listens on the port (0 = any free port) and accepts on a background thread.
    public static ZSocket2 StartHost(int port)
    {
        var socket = new ZSocket2 { m_listener = new TcpListener(IPAddress.Loopback, port) };
        socket.m_listener.Start();
        socket.m_hostName = socket.m_listener.LocalEndpoint.ToString();
        var thread = new Thread(socket.AcceptLoop) { IsBackground = true, Name = "ZSocket2 accept" };
        thread.Start();
        return socket;
    }

    public int GetHostPort() => m_listener != null ? ((IPEndPoint)m_listener.LocalEndpoint).Port : 0;

    // Next accepted connection, or null.
    public ISocket Accept() => m_acceptQueue.TryDequeue(out var socket) ? socket : null;

    private void AcceptLoop()
    {
        while (!m_closed)
        {
            TcpClient client;
            try
            {
                client = m_listener.AcceptTcpClient();
            }
            catch
            {
                return;
            }
            try
            {
                client.NoDelay = true;
                var stream = client.GetStream();
                client.ReceiveTimeout = 10000;
                byte[] hello = ReadFrame(stream);
                client.ReceiveTimeout = 0;
                if (hello == null)
                {
                    client.Close();
                    continue;
                }
                var socket = new ZSocket2 { m_socket = client, m_stream = stream, m_hostName = Encoding.UTF8.GetString(hello) };
                socket.StartReader();
                m_acceptQueue.Enqueue(socket);
            }
            catch
            {
                client.Close();
            }
        }
    }

    private void StartReader()
    {
        var thread = new Thread(ReadLoop) { IsBackground = true, Name = "ZSocket2 read " + m_hostName };
        thread.Start();
    }

    private void ReadLoop()
    {
        try
        {
            while (!m_closed)
            {
                byte[] frame = ReadFrame(m_stream);
                if (frame == null)
                {
                    break;
                }
                m_pkgQueue.Enqueue(new ZPackage(frame));
            }
        }
        catch
        {
        }
        m_closed = true;
    }

    private static void WriteFrame(Stream stream, byte[] data)
    {
        byte[] frame = new byte[4 + data.Length];
        BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
        data.CopyTo(frame, 4);
        stream.Write(frame, 0, frame.Length);
        stream.Flush();
    }

    private static byte[] ReadFrame(Stream stream)
    {
        byte[] header = ReadExactly(stream, 4);
        if (header == null)
        {
            return null;
        }
        int length = BitConverter.ToInt32(header, 0);
        if (length < 0 || length > MaxFrame)
        {
            throw new IOException("bad frame length " + length);
        }
        return length == 0 ? Array.Empty<byte>() : ReadExactly(stream, length);
    }

    private static byte[] ReadExactly(Stream stream, int count)
    {
        byte[] buffer = new byte[count];
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n <= 0)
            {
                return null;
            }
            read += n;
        }
        return buffer;
    }

    public bool IsConnected() => !m_closed;

    public void Send(ZPackage pkg)
    {
        if (m_closed || m_stream == null)
        {
            return;
        }
        try
        {
            lock (m_sendLock)
            {
                WriteFrame(m_stream, pkg.GetArray());
            }
        }
        catch
        {
            m_closed = true;
        }
    }

    public ZPackage Recv() => m_pkgQueue.TryDequeue(out var pkg) ? pkg : null;

    public string GetHostName() => m_hostName;

    // Stand-in helper: ZNet's RPC_PeerInfo confirms the host name with the platform id it got.
    public void SetHostName(string hostName)
    {
        if (!string.IsNullOrEmpty(hostName))
        {
            m_hostName = hostName;
        }
    }

    public string GetEndPointString()
    {
        try
        {
            return m_socket?.Client?.RemoteEndPoint?.ToString() ?? m_hostName;
        }
        catch
        {
            return m_hostName;
        }
    }

    public bool IsHost() => m_listener != null;

    public void Close()
    {
        m_closed = true;
        try
        {
            m_listener?.Stop();
        }
        catch
        {
        }
        try
        {
            m_socket?.Close();
        }
        catch
        {
        }
        m_pkgQueue.Clear();
    }

    public void Dispose() => Close();
}
