// Stand-in for Valheim's ZPackage: a binary package (BinaryWriter/BinaryReader over one
// MemoryStream) used for RPC parameters and network frames.
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data)
        : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0L;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }

    public void Write(ZPackage pkg)
    {
        Write(pkg.GetArray());
    }

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(byte data) => m_writer.Write(data);

    public void Write(int data) => m_writer.Write(data);

    public void Write(uint data) => m_writer.Write(data);

    public void Write(long data) => m_writer.Write(data);

    public void Write(ulong data) => m_writer.Write(data);

    public void Write(float data) => m_writer.Write(data);

    public void Write(double data) => m_writer.Write(data);

    public void Write(bool data) => m_writer.Write(data);

    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        return m_reader.ReadBytes(count);
    }

    public byte ReadByte() => m_reader.ReadByte();

    public int ReadInt() => m_reader.ReadInt32();

    public uint ReadUInt() => m_reader.ReadUInt32();

    public long ReadLong() => m_reader.ReadInt64();

    public ulong ReadULong() => m_reader.ReadUInt64();

    public float ReadSingle() => m_reader.ReadSingle();

    public double ReadDouble() => m_reader.ReadDouble();

    public bool ReadBool() => m_reader.ReadBoolean();

    public string ReadString() => m_reader.ReadString();

    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void SetPos(int pos)
    {
        m_stream.Position = pos;
    }

    public int GetPos() => (int)m_stream.Position;

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }
}
