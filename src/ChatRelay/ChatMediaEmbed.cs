/*
 * Fetches one chat image or GIF and shows it inside a UI element. LoadRoutine resolves a URL
 * without a media extension to its page's og:image, downloads the bytes, decodes them as GIF
 * frames or a still texture and hands the first frame to Show. Update then steps GIF frames by
 * their delays. Every texture created goes into _textures, so Fail, Cleanup and OnDestroy can free
 * them all through DestroyTextures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace DordeBex.ChatRelay
{
    /// <summary>
    /// One image or GIF in the chat media overlay. Downloads the media (a share page is resolved
    /// to its og:image first), shows it at the embed width and plays GIF frames by their delays.
    /// Any failure destroys the embed's object.
    /// </summary>
    public class ChatMediaEmbed : MonoBehaviour
    {
        private const int RequestTimeoutSeconds = 20;
        /// <summary>
        /// Width used by Show when the object has no LayoutElement or its preferredWidth is not
        /// positive.
        /// </summary>
        private const float FallbackWidth = 400f;

        /// <summary>
        /// ExtractOgImage applies these in turn: MetaTag finds each meta tag, OgImageProperty keeps
        /// those naming og:image, and ContentAttribute reads a double-quoted value into group 1 or
        /// a single-quoted one into group 2.
        /// </summary>
        private static readonly Regex MetaTag = new Regex(@"<meta\s[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex OgImageProperty = new Regex(@"(?:property|name)\s*=\s*[""']og:image[""']", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ContentAttribute = new Regex(@"content\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly List<Texture2D> _textures = new List<Texture2D>();
        private RawImage _image;
        /// <summary>
        /// Per-frame delays in seconds, in the same order as _textures; null for a still image,
        /// which keeps Update from animating.
        /// </summary>
        private float[] _delays;
        private int _frame;
        /// <summary>
        /// Compared with Time.unscaledTime, so the animation keeps running when the game's time
        /// scale changes.
        /// </summary>
        private float _nextFrameAt;

        public void Load(string url, ChatMediaDetector.MediaType type)
        {
            StartCoroutine(LoadRoutine(url, type));
        }

        public void Cleanup()
        {
            // Stopping the load first keeps a running LoadRoutine from adding textures or calling
            // Show after the textures are freed.
            StopAllCoroutines();
            DestroyTextures();
            if (gameObject != null) Destroy(gameObject);
        }

        private IEnumerator LoadRoutine(string url, ChatMediaDetector.MediaType type)
        {
            string mediaUrl = url;
            // Only an absolute URL that ChatMediaDetector does not see as direct media is fetched
            // as a page, and its HTML is decoded as UTF-8.
            if (!HasMediaExtension(url))
            {
                string page = null;
                // On a failed request Download never calls back, so page stays null,
                // ExtractOgImage returns null and the embed ends in Fail.
                yield return Download(url, data => page = data != null ? Encoding.UTF8.GetString(data) : null);
                mediaUrl = ExtractOgImage(page, url);
                if (string.IsNullOrEmpty(mediaUrl))
                {
                    Fail($"no og:image on share page {url}");
                    yield break;
                }
            }

            byte[] bytes = null;
            yield return Download(mediaUrl, data => bytes = data);
            if (bytes == null || bytes.Length == 0)
            {
                Fail($"download failed for {mediaUrl}");
                yield break;
            }

            // The bytes decide the decoder: a share page's og:image may be a still image.
            if (IsGif(bytes))
            {
                GifDecoder.GifResult? gif = GifDecoder.Decode(bytes);
                if (gif == null)
                {
                    Fail($"GIF could not be decoded: {mediaUrl}");
                    yield break;
                }
                _textures.AddRange(gif.Value.Frames);
                _delays = gif.Value.Delays;
                _frame = 0;
                // The first frame stays up for its own delay from now; Update takes over from
                // there.
                _nextFrameAt = Time.unscaledTime + _delays[0];
                Show(gif.Value.Frames[0], gif.Value.Width, gif.Value.Height);
            }
            else
            {
                // The texture joins _textures before decoding, so Fail also frees it when
                // LoadImage rejects the bytes; LoadImage resizes it from the 2x2 placeholder.
                var texture = new Texture2D(2, 2);
                _textures.Add(texture);
                if (!texture.LoadImage(bytes))
                {
                    Fail($"image could not be decoded: {mediaUrl}");
                    yield break;
                }
                Show(texture, texture.width, texture.height);
            }
        }

        private static IEnumerator Download(string url, Action<byte[]> onDone)
        {
            using (var request = UnityWebRequest.Get(url))
            {
                request.timeout = RequestTimeoutSeconds;
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[ChatMedia] GET {url} failed ({request.responseCode}): {request.error}");
                    yield break;
                }
                onDone(request.downloadHandler.data);
            }
        }

        private void Update()
        {
            if (_image == null || _delays == null || _textures.Count < 2) return;
            if (Time.unscaledTime < _nextFrameAt) return;

            // Frames wrap to 0 after the last, so with 3 frames the order is 0, 1, 2, 0 and the
            // GIF loops.
            _frame = (_frame + 1) % _textures.Count;
            _image.texture = _textures[_frame];
            _nextFrameAt = Time.unscaledTime + _delays[_frame];
        }

        private void Show(Texture2D texture, int width, int height)
        {
            var layout = GetComponent<LayoutElement>();
            // The shown height keeps the media's aspect ratio at the embed width: with no usable
            // preferredWidth the width is 400, so an 800x600 image shows at 400x300; a zero width
            // gives a square.
            float shownWidth = layout != null && layout.preferredWidth > 0f ? layout.preferredWidth : FallbackWidth;
            float shownHeight = width > 0 ? shownWidth * height / width : shownWidth;
            if (layout != null) layout.preferredHeight = shownHeight;

            RectTransform rect = transform as RectTransform;
            if (rect == null) rect = gameObject.AddComponent<RectTransform>();
            rect.sizeDelta = new Vector2(shownWidth, shownHeight);

            // The RawImage sits on a child stretched over the whole embed with zero offsets, so it
            // follows the size set above.
            var imageGo = new GameObject("Image");
            imageGo.transform.SetParent(transform, false);
            var imageRect = imageGo.AddComponent<RectTransform>();
            imageRect.anchorMin = Vector2.zero;
            imageRect.anchorMax = Vector2.one;
            imageRect.offsetMin = Vector2.zero;
            imageRect.offsetMax = Vector2.zero;
            _image = imageGo.AddComponent<RawImage>();
            _image.texture = texture;
        }

        private void Fail(string reason)
        {
            Debug.LogWarning($"[ChatMedia] Embed dropped: {reason}");
            DestroyTextures();
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            DestroyTextures();
        }

        private void DestroyTextures()
        {
            // Null entries are skipped, and the list is cleared so a second call, as from
            // OnDestroy after Fail, does nothing.
            foreach (Texture2D texture in _textures)
            {
                if (texture != null) Destroy(texture);
            }
            _textures.Clear();
            _delays = null;
            if (_image != null) _image.texture = null;
        }

        private static bool HasMediaExtension(string url)
        {
            // A string that is no absolute URL counts as direct media, so ExtractOgImage only gets
            // absolute page URLs for its new Uri.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return true;
            return ChatMediaDetector.DirectMediaType(uri) != null;
        }

        /// <summary>
        /// GIF files begin with "GIF87a" or "GIF89a", so "GIF8" picks the GIF decoder whatever the
        /// URL says.
        /// </summary>
        private static bool IsGif(byte[] data) =>
            data.Length >= 4 && data[0] == 'G' && data[1] == 'I' && data[2] == 'F' && data[3] == '8';

        private static string ExtractOgImage(string html, string pageUrl)
        {
            if (string.IsNullOrEmpty(html)) return null;

            foreach (Match tag in MetaTag.Matches(html))
            {
                if (!OgImageProperty.IsMatch(tag.Value)) continue;
                Match content = ContentAttribute.Match(tag.Value);
                if (!content.Success) continue;

                string value = WebUtility.HtmlDecode(content.Groups[1].Success ? content.Groups[1].Value : content.Groups[2].Value).Trim();
                if (value.Length == 0) continue;
                // Relative og:image values are taken against the page's own URL.
                if (Uri.TryCreate(new Uri(pageUrl), value, out Uri resolved)) return resolved.ToString();
            }
            return null;
        }
    }
}
