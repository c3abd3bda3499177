/*
 * Gives the Rules tests reflection access to members of the plugin assembly, a redirect of the
 * console whose text can be searched, and a loopback HTTP listener that UnityWebRequest's HostMap
 * routes discord.com to while it lives. The listener's background thread records each webhook post
 * under a lock on Requests and asks the test's Respond delegate for the reply. Meanwhile Pump runs
 * frames on the test thread until a condition holds or the time limit fails the test. LogCapture
 * and LoopbackDiscord each put back the global they replaced when disposed, so they belong in a
 * using block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using System.Reflection;
using BepInEx.Configuration;
using DordeBex.Discord;
using Xunit;

namespace DordeBex.Tests
{
    // Reflection and log helpers shared by the Rules* tests.
    internal static class Rules
    {
        /// <summary>
        /// Covers public and non-public, static and instance members, so a private static method or
        /// field is found by its name alone; an overloaded method name makes GetMethod throw
        /// AmbiguousMatchException.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Passing true makes a misspelt type name throw TypeLoadException rather than return null.
        /// </summary>
        public static Type PluginType(string fullName) => typeof(DiscordIntegrationCore).Assembly.GetType(fullName, true);

        public static object Call(Type type, string method, params object[] args)
        {
            // The null target limits this to static methods; unwrapping TargetInvocationException
            // lets a test see the method's own exception type rather than the reflection wrapper.
            try { return type.GetMethod(method, Any).Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>
        /// Static fields only, since the target is null; a wrong name makes GetField return null,
        /// and the next call then throws NullReferenceException.
        /// </summary>
        public static object Get(Type type, string field) => type.GetField(field, Any).GetValue(null);

        public static void Set(Type type, string field, object value) => type.GetField(field, Any).SetValue(null, value);

        /// <summary>
        /// Looks the field up on the runtime type, where BindingFlags do not reach private fields
        /// declared on a base class.
        /// </summary>
        public static object GetInstance(object target, string field) => target.GetType().GetField(field, Any).GetValue(target);

        // The plugin's settings, bound by whoever ran first (the plugin's Awake in the job tests), else here.
        public static void EnsureDiscordConfig()
        {
            // A non-null BotAdminDiscordIds shows that Initialize has already run, so the settings
            // bound first stay in effect and are not bound a second time.
            if (DiscordIntegrationConfig.BotAdminDiscordIds != null) return;
            // The GUID in "N" format gives each call its own folder, so runs never share a config
            // file.
            string dir = Path.Combine(Path.GetTempPath(), "dordebex-rules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Passing true as saveOnInit writes the file as soon as the ConfigFile is created.
            DiscordIntegrationConfig.Initialize(new ConfigFile(Path.Combine(dir, "rules.cfg"), true));
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dordebex-rules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    // Captures the console, where the BepInEx log stand-in writes every line.
    internal sealed class LogCapture : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the writer that was
        /// in place before SetOut replaced it.
        /// </summary>
        private readonly TextWriter _previous = Console.Out;
        private readonly StringWriter _writer = new StringWriter();

        /// <summary>
        /// The synchronized wrapper keeps each write whole when lines come from several threads.
        /// </summary>
        public LogCapture() => Console.SetOut(TextWriter.Synchronized(_writer));

        public string Text => _writer.ToString();

        public int Count(string fragment)
        {
            int n = 0, i = 0;
            string text = Text;
            // Counts non-overlapping ordinal matches because the search resumes after each match;
            // for example, "aa" in "aaaa" counts 2.
            while ((i = text.IndexOf(fragment, i, StringComparison.Ordinal)) >= 0) { n++; i += fragment.Length; }
            return n;
        }

        public void Dispose() => Console.SetOut(_previous);
    }

    // A loopback HTTP endpoint that discord.com is mapped to while it lives; answers each request
    // to a webhook through Respond (by arrival index among webhook posts) and records arrival time (Time.unscaledTime), method, path and body.
    internal sealed class LoopbackDiscord : IDisposable
    {
        /// <summary>
        /// Written by the listener thread and read by tests, so every access locks on the list
        /// itself.
        /// </summary>
        public readonly List<(float Time, string Method, string Path, string Body)> Requests = new();
        /// <summary>
        /// Gets the index of the webhook post among webhook posts only; by default every post is
        /// answered 204 with an empty body.
        /// </summary>
        public Func<int, (int Status, string Body)> Respond = _ => (204, "");
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Stays null when discord.com had no mapping, and Dispose then removes the entry instead
        /// of restoring one.
        /// </summary>
        private readonly string _savedMap;

        public LoopbackDiscord()
        {
            // Port 0 lets the OS choose a free port, which is read back and then handed to
            // HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // A background thread does not keep the test process alive once the tests finish.
            new Thread(Serve) { IsBackground = true }.Start();
            UnityWebRequest.HostMap.TryGetValue("discord.com", out _savedMap);
            UnityWebRequest.HostMap["discord.com"] = $"http://127.0.0.1:{port}";
        }

        public int Count { get { lock (Requests) return Requests.Count; } }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // Blocks until a request arrives; after Stop it throws, and the catch below
                    // ends the thread.
                    var ctx = _listener.GetContext();
                    // Read before the body, so the recorded time is the time the request arrived.
                    float t = UnityEngine.Time.unscaledTime;
                    // Only webhook posts are the test's; the running server's bot calls are refused.
                    if (!ctx.Request.Url.AbsolutePath.StartsWith("/api/webhooks/"))
                    {
                        // Refused requests are neither recorded nor indexed, so Respond's index
                        // counts webhook posts alone.
                        ctx.Response.StatusCode = 404;
                        ctx.Response.Close();
                        continue;
                    }
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    int index;
                    lock (Requests)
                    {
                        // The count taken before Add, so the first webhook post gets index 0.
                        index = Requests.Count;
                        Requests.Add((t, ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, body));
                    }
                    var (status, reply) = Respond(index);
                    ctx.Response.StatusCode = status;
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            }
            catch (Exception) { /* stopped */ }
        }

        // Runs frames until the condition holds.
        public static void Pump(Func<bool> until, double seconds = 10)
        {
            var sw = Stopwatch.StartNew();
            // The condition is checked before each frame, so one that already holds runs no frame
            // at all; the 5 ms sleep gives the listener thread time to answer.
            while (!until())
            {
                Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out pumping frames");
                StubRuntime.Frame();
                Thread.Sleep(5);
            }
        }

        public void Dispose()
        {
            if (_savedMap == null) UnityWebRequest.HostMap.Remove("discord.com");
            else UnityWebRequest.HostMap["discord.com"] = _savedMap;
            // Stopping the listener makes the blocked GetContext throw, which ends Serve.
            _listener.Stop();
        }
    }
}
