// Stand-in for Unity's WWW, WWWForm and AssetBundle (not Unity's code): real HTTP requests, a bundle
// cache in memory by URL and version, and bundles read from a plain text format: the bundle's name
// on the first line, then one part a line, "path/to/part Tag".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value));
    }

    /// <summary>A coroutine that yields a WWW waits until it is done.</summary>
    public class WWW : IDisposable
    {
        /// <summary>
        /// Lives only in memory for the process; Unity's cache keeps bundles on disk across runs.
        /// </summary>
        static readonly ConcurrentDictionary<string, byte[]> cache = new ConcurrentDictionary<string, byte[]>();
        readonly Task<(byte[] bytes, string error)> request;
        AssetBundle bundle;

        public WWW(string url, WWWForm form) : this(Networking.UnityWebRequest.Send(url, new FormUrlEncodedContent(form.fields))) { }

        WWW(Task<(byte[] bytes, string error)> request) { this.request = request; }

        public static WWW LoadFromCacheOrDownload(string url, int version)
        {
            string key = version + " " + url;
            if (cache.TryGetValue(key, out byte[] cached)) return new WWW(Task.FromResult((cached, (string)null)));
            return new WWW(Networking.UnityWebRequest.Send(url, null).ContinueWith(t =>
            {
                if (t.Result.error == null) cache[key] = t.Result.bytes;
                return t.Result;
            }));
        }

        public bool isDone => request.IsCompleted;
        public string error => isDone ? request.Result.error : null;
        public string text => isDone ? Encoding.UTF8.GetString(request.Result.bytes) : "";
        public AssetBundle assetBundle => bundle ??= error == null ? AssetBundle.Read(text) : null;

        /// <summary>
        /// Does nothing here; Unity's Dispose aborts a running download and frees its data.
        /// </summary>
        public void Dispose() { }
    }

    public class AssetBundle : Object
    {
        GameObject prefab;

        internal static AssetBundle Read(string text)
        {
            string[] lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            if (lines.Length == 0) return null;
            var bundle = new AssetBundle { name = lines[0], prefab = GameObject.CreatePrefab(lines[0]) };
            foreach (string line in lines.Skip(1))
            {
                int space = line.LastIndexOf(' ');
                Transform part = bundle.prefab.transform;
                foreach (string segment in (space < 0 ? line : line.Substring(0, space)).Split('/'))
                {
                    Transform next = part.children.FirstOrDefault(c => c.name == segment);
                    if (next == null) (next = new GameObject(segment).transform).SetParent(part, false);
                    part = next;
                }
                part.gameObject.tag = space < 0 ? "Untagged" : line.Substring(space + 1);
                part.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = part.name };
                part.gameObject.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Standard"));
            }
            return bundle;
        }

        /// <summary>The bundle's root prefab, asked for by the bundle's name.</summary>
        public Object LoadAsset(string name) => name == this.name && !destroyed ? prefab : null;

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) DestroyImmediate(prefab);
            destroyed = true;
        }
    }
}

namespace UnityEngine.Networking
{
    /// <summary>The HTTP client under WWW.</summary>
    internal static class UnityWebRequest
    {
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false });

        internal static async Task<(byte[] bytes, string error)> Send(string url, HttpContent form)
        {
            try
            {
                using HttpResponseMessage response = form == null ? await client.GetAsync(url) : await client.PostAsync(url, form);
                byte[] body = await response.Content.ReadAsByteArrayAsync();
                return (body, response.IsSuccessStatusCode ? null : $"{(int)response.StatusCode} {response.ReasonPhrase}");
            }
            catch (Exception e)
            {
                return (new byte[0], e.Message);
            }
        }
    }
}
