/*
 * Finds image and GIF links in chat text and removes them from a line. ExtractImageUrls pulls
 * every http(s) token out with the URL regex and trims trailing punctuation. It then classifies
 * each token through Classify, which tries the file extension first and then the share-page table.
 * StripMediaUrls reuses that list to delete the links and tidy the spacing left behind.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DordeBex.ChatRelay
{
    /// <summary>
    /// Finds image and GIF links in chat text: direct links by file extension (query ignored) and
    /// Tenor / GIPHY / KLIPY share pages, which are resolved to their media later.
    /// </summary>
    public static class ChatMediaDetector
    {
        public enum MediaType
        {
            StaticImage,
            AnimatedGif
        }

        public class DetectedMedia
        {
            public string Url;
            public MediaType Type;
        }

        private static readonly Regex UrlPattern = new Regex(@"https?://[^\s<>""]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex DoubledSpaces = new Regex(@" {2,}", RegexOptions.Compiled);
        private static readonly char[] TrailingPunctuation = { '.', ',', ';', ':', '!', '?', ')', ']', '}', '\'' };

        private static readonly string[] StaticExtensions = { ".png", ".jpg", ".jpeg", ".webp" };
        // Host (without "www.") and path prefix of the share pages whose og:image is the GIF.
        private static readonly string[][] SharePages =
        {
            new[] { "tenor.com", "/view/" },
            new[] { "giphy.com", "/gifs/" },
            new[] { "klipy.com", "/gifs/" }
        };

        public static List<DetectedMedia> ExtractImageUrls(string text)
        {
            var result = new List<DetectedMedia>();
            if (string.IsNullOrEmpty(text)) return result;

            foreach (Match match in UrlPattern.Matches(text))
            {
                string url = match.Value.TrimEnd(TrailingPunctuation);
                // Null means the link is neither a direct image nor a known share page, so it is
                // skipped.
                MediaType? type = Classify(url);
                if (type == null) continue;
                // Duplicates are compared by exact string, so only the first occurrence is kept
                // and the original order is preserved.
                if (result.Exists(m => m.Url == url)) continue;
                result.Add(new DetectedMedia { Url = url, Type = type.Value });
            }
            return result;
        }

        public static string StripMediaUrls(string line)
        {
            if (string.IsNullOrEmpty(line)) return line;

            foreach (DetectedMedia media in ExtractImageUrls(line))
                line = line.Replace(media.Url, "");

            line = DoubledSpaces.Replace(line, " ");
            line = line.Replace(" </", "</");
            return line.Trim();
        }

        // The type of a direct link to an image or GIF file (query ignored); null for any other link.
        internal static MediaType? DirectMediaType(Uri uri)
        {
            string path = uri.AbsolutePath.ToLowerInvariant();
            if (path.EndsWith(".gif")) return MediaType.AnimatedGif;
            foreach (string ext in StaticExtensions)
            {
                if (path.EndsWith(ext)) return MediaType.StaticImage;
            }
            return null;
        }

        private static MediaType? Classify(string url)
        {
            // Relative or malformed tokens fail here and are not reported.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return null;

            MediaType? direct = DirectMediaType(uri);
            if (direct != null) return direct;

            string path = uri.AbsolutePath.ToLowerInvariant();
            string host = uri.Host.ToLowerInvariant();
            if (host.StartsWith("www.")) host = host.Substring(4);
            foreach (string[] page in SharePages)
            {
                // The path must go past the prefix, so a bare "/view/" with no item after it is
                // rejected.
                if (host == page[0] && path.StartsWith(page[1]) && path.Length > page[1].Length)
                    return MediaType.AnimatedGif;
            }
            return null;
        }
    }
}
