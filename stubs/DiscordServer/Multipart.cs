// Stand-in for Discord's REST API (stubs/DiscordServer): multipart/form-data parsing and image
// header reading, as Discord does for payload_json + files[i] uploads and attachment sizes.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace DiscordServer
{
    /// <summary>
    /// Splits a multipart/form-data body into parts using the boundary named in the Content-Type
    /// value. Each part gets its name, file name and content type, plus the raw bytes between its
    /// blank header line and the next CRLF-and-delimiter; a percent-decoded filename* wins over
    /// filename. A missing boundary, header end or closing delimiter throws FormatException.
    /// ImageInfo reads width and height from PNG, GIF or JPEG headers and maps a file extension to
    /// a content type, with no extension giving HTML.
    /// </summary>
    internal sealed class MultipartPart
    {
        public string Name;
        public string FileName;
        public string ContentType;
        public byte[] Data;
    }

    internal static class Multipart
    {
        static readonly Regex ParamRx = new Regex("([A-Za-z0-9_\\-]+\\*?)\\s*=\\s*(\"(?:[^\"\\\\]|\\\\.)*\"|[^;]*)", RegexOptions.Compiled);

        public static bool IsMultipart(string contentType)
        {
            return contentType != null && contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase);
        }

        public static List<MultipartPart> Parse(byte[] body, string contentType)
        {
            var parts = new List<MultipartPart>();
            string boundary = null;
            foreach (Match m in ParamRx.Matches(contentType))
            {
                if (m.Groups[1].Value.Equals("boundary", StringComparison.OrdinalIgnoreCase))
                    boundary = Unquote(m.Groups[2].Value.Trim());
            }
            if (string.IsNullOrEmpty(boundary)) throw new FormatException("multipart body without boundary");

            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            byte[] nextDelimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            int pos = IndexOf(body, delimiter, 0);
            if (pos < 0) throw new FormatException("multipart boundary not found");
            pos += delimiter.Length;
            while (true)
            {
                if (pos + 2 <= body.Length && body[pos] == '-' && body[pos + 1] == '-') break;
                // Skip the line break after the delimiter.
                while (pos < body.Length && (body[pos] == '\r' || body[pos] == '\n' || body[pos] == ' ' || body[pos] == '\t')) pos++;
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), pos);
                if (headerEnd < 0) throw new FormatException("multipart part without headers end");
                string headers = Encoding.UTF8.GetString(body, pos, headerEnd - pos);
                int dataStart = headerEnd + 4;
                int dataEnd = IndexOf(body, nextDelimiter, dataStart);
                if (dataEnd < 0) throw new FormatException("multipart part without closing boundary");

                var part = new MultipartPart { Data = new byte[dataEnd - dataStart] };
                Buffer.BlockCopy(body, dataStart, part.Data, 0, part.Data.Length);
                foreach (string line in headers.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = line.IndexOf(':');
                    if (colon < 0) continue;
                    string key = line.Substring(0, colon).Trim();
                    string value = line.Substring(colon + 1).Trim();
                    if (key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        part.ContentType = value;
                    else if (key.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase))
                        ReadDisposition(value, part);
                }
                parts.Add(part);
                pos = dataEnd + nextDelimiter.Length;
            }
            return parts;
        }

        static void ReadDisposition(string value, MultipartPart part)
        {
            string fileNameStar = null;
            foreach (Match m in ParamRx.Matches(value))
            {
                string key = m.Groups[1].Value.ToLowerInvariant();
                string v = Unquote(m.Groups[2].Value.Trim());
                if (key == "name") part.Name = v;
                else if (key == "filename") part.FileName = v;
                else if (key == "filename*") fileNameStar = v;
            }
            // RFC 5987 form: utf-8''percent-encoded
            if (fileNameStar != null)
            {
                int q = fileNameStar.IndexOf("''", StringComparison.Ordinal);
                part.FileName = Uri.UnescapeDataString(q >= 0 ? fileNameStar.Substring(q + 2) : fileNameStar);
            }
        }

        static string Unquote(string v)
        {
            if (v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"')
                return v.Substring(1, v.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
            return v;
        }

        static int IndexOf(byte[] haystack, byte[] needle, int start)
        {
            for (int i = start; i <= haystack.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }

    internal static class ImageInfo
    {
        /// <summary>Width and height from a PNG, GIF or JPEG header; false for other data.</summary>
        public static bool TryGetSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            if (d == null) return false;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            {
                width = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                height = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                return true;
            }
            if (d.Length >= 10 && d[0] == 'G' && d[1] == 'I' && d[2] == 'F')
            {
                width = d[6] | (d[7] << 8);
                height = d[8] | (d[9] << 8);
                return true;
            }
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int p = 2;
                while (p + 9 < d.Length)
                {
                    if (d[p] != 0xFF) { p++; continue; }
                    byte marker = d[p + 1];
                    if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { p += 2; continue; }
                    int len = (d[p + 2] << 8) | d[p + 3];
                    bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (sof)
                    {
                        height = (d[p + 5] << 8) | d[p + 6];
                        width = (d[p + 7] << 8) | d[p + 8];
                        return true;
                    }
                    p += 2 + len;
                }
            }
            return false;
        }

        public static string ContentTypeFor(string fileName)
        {
            string ext = System.IO.Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
            switch (ext)
            {
                case ".gif": return "image/gif";
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".webp": return "image/webp";
                case ".txt":
                case ".log": return "text/plain; charset=utf-8";
                case ".json": return "application/json";
                case ".html":
                case ".htm":
                case "": return "text/html; charset=utf-8";
                default: return "application/octet-stream";
            }
        }
    }
}
