/*
 * Runs a loopback-only web server for the area editor on a background thread and answers page,
 * data, map and option requests from volatile strings and files set by other code. Saves are read
 * on the listener thread, queued, and applied only when the game loop calls Tick, which completes
 * each request's result so the waiting handler can reply. Option saves go to the Options registry,
 * which other layers fill through the AppDomain. Because one thread serves every request in turn,
 * a pending save holds up all other requests until Tick runs.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace BraleRex {
    internal sealed class EditorServer : IDisposable {
        private const int MaxBody = 20000000;
        /// <summary>
        /// Listens on the whole localhost root; Handle rejects any path outside the token route.
        /// </summary>
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentQueue<SaveRequest> saves =
            new ConcurrentQueue<SaveRequest>();
        private readonly string route;
        /// <summary>
        /// Set from other threads and read on the listener thread, hence volatile.
        /// </summary>
        internal volatile string Html = "";
        internal volatile string AreasText = "";
        internal volatile string LockedText = "";
        /// <summary>
        /// Base file path without extension; ".png" and ".land" are appended to it when the map is
        /// served.
        /// </summary>
        internal volatile string MapPath;
        internal string Address { get; private set; }

        internal EditorServer(int port, string tokenFile) {
            route = "/" + StableToken(tokenFile) + "/";
            string root = "http://localhost:" + port + "/";
            Address = root.TrimEnd('/') + route;
            listener.Prefixes.Add(root);
            // If Start fails, the listener is closed before the exception is passed on, so no
            // half-started listener is left behind.
            try { listener.Start(); }
            catch { listener.Close(); throw; }
            new Thread(Serve) { IsBackground = true,
                Name = "Bralerex editor" }.Start();
        }

        // Same value every run, so an open browser tab does not break when the world reloads.
        private static string StableToken(string tokenFile) {
            // A stored token is reused only if it is exactly 32 hex digits in Guid "N" format;
            // otherwise a new one is made and written. If any file step fails, a fresh token is
            // returned without being saved, so the address changes on the next run.
            try {
                if (File.Exists(tokenFile)) {
                    var old = File.ReadAllText(tokenFile).Trim();
                    if (old.Length == 32 && Guid.TryParseExact(old, "N", out _))
                        return old;
                }
                var token = Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(Path.GetDirectoryName(tokenFile));
                File.WriteAllText(tokenFile, token);
                return token;
            } catch (Exception) { return Guid.NewGuid().ToString("N"); }
        }

        /// <summary>
        /// Applies at most one queued save per call. apply returns null on success or an error
        /// message; an exception becomes its message, which Handle sends as a 400.
        /// </summary>
        internal void Tick(Func<string, string> apply) {
            SaveRequest item;
            if (!saves.TryDequeue(out item)) return;
            string result;
            try {
                // Option saves name their own layer; everything else edits areas.
                result = item.Layer == null ? apply(item.Text) : Options.Write(item.Layer, item.Text);
            } catch (Exception e) { result = e.Message; }
            item.Result.TrySetResult(result);
        }

        private void Serve() {
            while (listener.IsListening) {
                HttpListenerContext request;
                // GetContext throws once the listener is closed, which ends the loop.
                try { request = listener.GetContext(); }
                catch (HttpListenerException) { break; }
                catch (ObjectDisposedException) { break; }
                try { Handle(request); }
                catch (System.IO.IOException) { }
                catch (HttpListenerException) { }
                catch (ObjectDisposedException) { }
                finally { try { request.Response.Close(); } catch { } }
            }
        }

        private void Handle(HttpListenerContext context) {
            HttpListenerRequest req = context.Request;
            string path = req.Url.AbsolutePath;
            if (!IPAddress.IsLoopback(req.RemoteEndPoint.Address)) {
                Reply(context, 403, "Local access only.", "text/plain");
                return;
            }
            if (req.HttpMethod == "GET") {
                if (path == route) Reply(context, 200, Html, "text/html");
                else if (path == route + "areas")
                    Reply(context, 200, AreasText, "text/plain");
                else if (path == route + "locked")
                    Reply(context, 200, LockedText, "text/plain");
                else if (path.StartsWith(route + "options/")) {
                    // Adding 8 skips "options/", so "/<token>/options/foo" gives the layer name
                    // "foo".
                    string text;
                    // A reader that throws gets its message sent as an error, so the server
                    // thread keeps running.
                    try { text = Options.Read(path.Substring(route.Length + 8)); }
                    catch (Exception e) { Reply(context, 500, e.Message, "text/plain"); return; }
                    if (text == null) Reply(context, 404, "No options.", "text/plain");
                    else Reply(context, 200, text, "text/plain");
                }
                else {
                    // MapPath is copied once, so the existence check and the read use the same
                    // value.
                    string basePath = MapPath;
                    if (path == route + "map.png" || path == route + "land.bin") {
                        string file = basePath == null ? null :
                            basePath + (path.EndsWith(".png") ? ".png" : ".land");
                        if (file == null || !File.Exists(file))
                            Reply(context, 503, "The map is still being drawn.", "text/plain");
                        else {
                            byte[] bytes = File.ReadAllBytes(file);
                            context.Response.StatusCode = 200;
                            context.Response.ContentType = path.EndsWith(".png") ?
                                "image/png" : "application/octet-stream";
                            context.Response.Headers["Cache-Control"] = "no-store";
                            context.Response.ContentLength64 = bytes.Length;
                            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        }
                    }
                    else Reply(context, 404, "Not found.", "text/plain");
                }
                return;
            }
            string postLayer = null;
            if (req.HttpMethod == "POST" && path.StartsWith(route + "options/"))
                postLayer = path.Substring(route.Length + 8);
            if (req.HttpMethod != "POST" || (postLayer == null && path != route + "areas")) {
                Reply(context, 404, "Not found.", "text/plain");
                return;
            }
            if (req.Headers["Origin"] != new Uri(Address).GetLeftPart(UriPartial.Authority) ||
                req.Headers["X-BraleRex"] != "1" ||
                req.ContentLength64 <= 0 || req.ContentLength64 > MaxBody) {
                Reply(context, 400, "Invalid save request.", "text/plain");
                return;
            }
            byte[] body = new byte[req.ContentLength64];
            int offset = 0;
            // Reads until the declared length is filled; a zero-byte read means the client stopped
            // early.
            while (offset < body.Length) {
                int read = req.InputStream.Read(body, offset, body.Length - offset);
                if (read == 0) { Reply(context, 400, "Incomplete save.", "text/plain"); return; }
                offset += read;
            }
            var item = new SaveRequest { Text = Encoding.UTF8.GetString(body), Layer = postLayer };
            saves.Enqueue(item);
            // Polls every 250 ms, so a closed listener ends the wait even if Tick never runs.
            while (listener.IsListening && !item.Result.Task.Wait(250)) { }
            // If the listener closed before the save was applied, no reply is written and Serve's
            // finally just closes the response.
            if (!item.Result.Task.IsCompleted) return;
            string err = item.Result.Task.Result;
            Reply(context, err == null ? 200 : 400, err ?? "saved", "text/plain");
        }

        private static void Reply(HttpListenerContext context, int code, string text,
                string type = "text/plain") {
            // A null text is sent as an empty body.
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
            context.Response.StatusCode = code;
            context.Response.ContentType = type + "; charset=utf-8";
            context.Response.Headers["Cache-Control"] = "no-store";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose() { listener.Close(); }

        private sealed class SaveRequest {
            internal string Text;
            // null means the areas; otherwise the Options registry name of another layer.
            internal string Layer;
            /// <summary>
            /// Completed once by Tick; TrySetResult keeps a second completion from throwing.
            /// </summary>
            internal readonly TaskCompletionSource<string> Result =
                new TaskCompletionSource<string>();
        }
    }

    // Options of other layers, shared through the AppDomain and edited through the web page.
    internal static class Options {
        private const string Prefix = "BraleRex.Options.";

        internal static void Register(string layer, Func<string> read, Func<string, string> write) {
            // Data stored in the AppDomain is visible to every assembly loaded in the same domain.
            // The key uses AreaMap.LayerId(layer), while Find uses the name from the URL as given,
            // so the page must request that same id.
            AppDomain.CurrentDomain.SetData(Prefix + AreaMap.LayerId(layer),
                new object[] { read, write });
        }

        private static object[] Find(string layer) {
            // Empty names and names containing '/' are rejected, so a URL segment cannot reach a
            // key with a nested path.
            if (string.IsNullOrEmpty(layer) || layer.IndexOf('/') >= 0) return null;
            return AppDomain.CurrentDomain.GetData(Prefix + layer) as object[];
        }

        internal static string Read(string layer) {
            var entry = Find(layer);
            var read = entry == null ? null : entry[0] as Func<string>;
            // Null means no readable entry, which Handle turns into a 404.
            return read != null ? read() : null;
        }

        internal static string Write(string layer, string text) {
            var entry = Find(layer);
            var write = entry == null ? null : entry[1] as Func<string, string>;
            // Returns the writer's own result, so null means success as in Tick; a missing writer
            // gives an error message instead.
            return write != null ? write(text) : "No options for this layer.";
        }
    }
}
