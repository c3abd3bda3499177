// Stand-in for Unity's UnityEngine.Networking upload/download handlers, multipart sections and WWWForm.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }

        public string contentType { get; set; }

        public virtual void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data ?? Array.Empty<byte>();
        }
    }

    public class DownloadHandler : IDisposable
    {
        private byte[] m_Data;

        public byte[] data
        {
            get { return m_Data; }
        }

        // Unity: an empty string (never null) when nothing was received.
        public string text
        {
            // This always decodes as UTF-8, whereas Unity uses the charset from the response's
            // Content-Type when one is given and falls back to UTF-8.
            get { return m_Data == null || m_Data.Length == 0 ? "" : Encoding.UTF8.GetString(m_Data); }
        }

        // Runs on the request's worker task once the whole body is read.
        internal void ReceiveData(byte[] body)
        {
            m_Data = body;
        }

        public virtual void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public interface IMultipartFormSection
    {
        string sectionName { get; }

        byte[] sectionData { get; }

        string fileName { get; }

        string contentType { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        public MultipartFormDataSection(string name, string data, string contentType)
            : this(name, Encoding.UTF8.GetBytes(data ?? ""), contentType)
        {
        }

        public MultipartFormDataSection(string name, byte[] data, string contentType)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("MultipartFormDataSection: a name is required");
            }
            sectionName = name;
            sectionData = data;
            this.contentType = contentType;
        }

        public string sectionName { get; }

        public byte[] sectionData { get; }

        public string fileName
        {
            get { return null; }
        }

        public string contentType { get; }
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        {
            if (data == null || data.Length == 0)
            {
                throw new ArgumentException("MultipartFormFileSection: data must not be empty");
            }
            sectionName = name;
            sectionData = data;
            this.fileName = string.IsNullOrEmpty(fileName) ? "file.dat" : fileName;
            this.contentType = string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType;
        }

        public string sectionName { get; }

        public byte[] sectionData { get; }

        public string fileName { get; }

        public string contentType { get; }
    }
}

namespace UnityEngine
{
    // Stand-in for Unity's UnityEngine.WWWForm: url-encoded fields, multipart once binary data is added.
    public class WWWForm
    {
        private readonly List<string> m_Names = new List<string>();
        private readonly List<byte[]> m_Data = new List<byte[]>();
        private readonly List<string> m_FileNames = new List<string>();
        private readonly List<string> m_Types = new List<string>();
        private readonly byte[] m_Boundary = Networking.UnityWebRequest.GenerateBoundary();
        private bool m_ContainsFiles;

        public void AddField(string fieldName, string value)
        {
            AddField(fieldName, value, Encoding.UTF8);
        }

        public void AddField(string fieldName, string value, Encoding e)
        {
            m_Names.Add(fieldName);
            m_Data.Add(e.GetBytes(value ?? ""));
            m_FileNames.Add(null);
            m_Types.Add("text/plain; charset=\"" + e.WebName + "\"");
        }

        public void AddBinaryData(string fieldName, byte[] contents, string fileName = null, string mimeType = null)
        {
            m_ContainsFiles = true;
            m_Names.Add(fieldName);
            m_Data.Add(contents ?? Array.Empty<byte>());
            m_FileNames.Add(fileName ?? fieldName + ".dat");
            m_Types.Add(mimeType ?? "application/octet-stream");
        }

        public Dictionary<string, string> headers
        {
            get
            {
                Dictionary<string, string> h = new Dictionary<string, string>();
                h["Content-Type"] = m_ContainsFiles
                    ? "multipart/form-data; boundary=\"" + Encoding.UTF8.GetString(m_Boundary) + "\""
                    : "application/x-www-form-urlencoded";
                return h;
            }
        }

        public byte[] data
        {
            get
            {
                if (m_ContainsFiles)
                {
                    List<Networking.IMultipartFormSection> sections = new List<Networking.IMultipartFormSection>();
                    for (int i = 0; i < m_Names.Count; i++)
                    {
                        if (m_FileNames[i] != null)
                        {
                            sections.Add(new Networking.MultipartFormFileSection(m_Names[i], m_Data[i], m_FileNames[i], m_Types[i]));
                        }
                        else
                        {
                            sections.Add(new Networking.MultipartFormDataSection(m_Names[i], m_Data[i], m_Types[i]));
                        }
                    }
                    return Networking.UnityWebRequest.SerializeFormSections(sections, m_Boundary);
                }
                MemoryStream ms = new MemoryStream();
                for (int i = 0; i < m_Names.Count; i++)
                {
                    byte[] part = Encoding.UTF8.GetBytes((i > 0 ? "&" : "") + Networking.UnityWebRequest.EscapeURL(m_Names[i]) + "="
                        + Networking.UnityWebRequest.EscapeURL(Encoding.UTF8.GetString(m_Data[i])));
                    ms.Write(part, 0, part.Length);
                }
                return ms.ToArray();
            }
        }
    }
}
