/*
 * Runs a bundled web game as a desktop app: embedded resources under "app/" are loaded into an
 * in-memory table, served by a loopback HTTP listener, and shown in Edge or Chrome in app mode. A
 * named mutex keyed by port makes a later launch open another browser window, or exit in
 * serve-only mode, instead of binding again. The listener thread passes each connection to the
 * thread pool, which answers one request and closes. The process lasts until the started browser
 * exits, or indefinitely with --serve-only.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Launcher {
  static int Port = 8878;
  static readonly string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fangcun");
  static readonly Dictionary<string, byte[]> Assets = new Dictionary<string, byte[]>(StringComparer.Ordinal);
  static TcpListener listener;
  static string Address { get { return "http://127.0.0.1:" + Port + "/"; } }

  [STAThread]
  static int Main(string[] args) {
    var daemon = Array.IndexOf(args, "--serve-only") >= 0;
    foreach (var arg in args) if (arg.StartsWith("--port=", StringComparison.Ordinal)) {
      int requested;
      // A --port argument without --serve-only, or one that is non-numeric or outside 1024–65535,
      // returns exit code 2 before the mutex is taken; --port=80 fails the range check, for
      // example.
      if (!daemon || !int.TryParse(arg.Substring(7), out requested) || requested < 1024 || requested > 65535) return 2;
      Port = requested;
    }
    bool first;
    // Only non-default ports add a "-port" suffix, so instances on different ports do not block
    // each other; first is true only for the process that created the mutex.
    using (var mutex = new Mutex(true, "Local\\FangcunDesktopV1" + (Port == 8878 ? "" : "-" + Port), out first))
    try {
      // Created before the second-instance check so the catch block can always write its log here.
      Directory.CreateDirectory(DataRoot);
      if (!first) { if (!daemon) OpenBrowser(); return 0; }
      var assembly = Assembly.GetExecutingAssembly();
      foreach (var name in assembly.GetManifestResourceNames())
        if (name.StartsWith("app/", StringComparison.Ordinal))
          using (var input = assembly.GetManifestResourceStream(name)) using (var output = new MemoryStream()) {
            input.CopyTo(output);
            // Resource "app/index.html" becomes key "/index.html", matching request paths
            // directly; two names mapping to one key make Add throw, which lands in the catch.
            Assets.Add("/" + name.Substring(4), output.ToArray());
          }
      if (!Assets.ContainsKey("/index.html")) throw new InvalidOperationException("安装包缺少游戏文件。");
      listener = new TcpListener(IPAddress.Loopback, Port);
      listener.Start();
      new Thread(Serve) { IsBackground = true }.Start();
      // Nothing ever sets this event, so serve-only mode runs until the process is killed.
      if (daemon) new ManualResetEvent(false).WaitOne();
      else using (var browser = OpenBrowser()) browser.WaitForExit();
      return 0;
    } catch (Exception ex) {
      File.AppendAllText(Path.Combine(DataRoot, "launcher.log"), DateTime.Now + " " + ex + Environment.NewLine);
      if (!daemon) MessageBox.Show("方寸未能打开。\n" + ex.Message, "方寸", MessageBoxButtons.OK, MessageBoxIcon.Information);
      return 1;
    } finally { if (listener != null) listener.Stop(); if (first) mutex.ReleaseMutex(); }
  }

  static Process OpenBrowser() {
    string browser = null;
    var roots = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
    foreach (var part in new[] { @"Microsoft\Edge\Application\msedge.exe", @"Google\Chrome\Application\chrome.exe" }) {
      // Edge is tried before Chrome, each under x86 Program Files, Program Files, then local app
      // data; the first existing file wins.
      foreach (var root in roots) { var candidate = Path.Combine(root, part); if (File.Exists(candidate)) { browser = candidate; break; } }
      if (browser != null) break;
    }
    if (browser == null) throw new FileNotFoundException("请先安装 Microsoft Edge 或 Google Chrome，再打开方寸。");
    const int ideal = 900;
    var area = Screen.PrimaryScreen.WorkingArea;
    // Keeps 40 px of the working area free, capped at 900, then floored at 600 below; a 768 px
    // area gives 728, while a 600 px area gives 560, raised to 600.
    int height = Math.Min(ideal, area.Height - 40);
    return Process.Start(new ProcessStartInfo(browser) { UseShellExecute = false, Arguments = "--app=" + Address + " --window-size=430," + Math.Max(600, height) + " --no-first-run --no-default-browser-check --disable-background-mode --disable-extensions --no-proxy-server --user-data-dir=\"" + Path.Combine(DataRoot, "Browser") + "\"" });
  }

  /// <summary>
  /// Stopping the listener in Main's finally makes AcceptTcpClient throw, which ends this loop
  /// quietly.
  /// </summary>
  static void Serve() { try { while (true) { var client = listener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(delegate { Respond(client); }); } } catch (SocketException) {} catch (ObjectDisposedException) {} }

  static void Respond(TcpClient client) { using (client) try {
    client.ReceiveTimeout = client.SendTimeout = 5000;
    using (var stream = client.GetStream()) {
      var request = new byte[2048]; var builder = new StringBuilder();
      // Reads until the blank line ending the headers or 16384 characters; a request reaching that
      // limit gets a 400 below.
      while (builder.Length < 16384 && builder.ToString().IndexOf("\r\n\r\n", StringComparison.Ordinal) < 0) {
        int count = stream.Read(request, 0, request.Length); if (count == 0) return;
        builder.Append(Encoding.ASCII.GetString(request, 0, count));
      }
      var lines = builder.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
      var parts = lines[0].Split(' ');
      if (parts.Length != 3 || builder.Length >= 16384) { Reply(stream, 400, "Bad Request", new byte[0], "text/plain", false); return; }
      bool head = parts[0] == "HEAD";
      if (parts[0] != "GET" && !head) { Reply(stream, 405, "Method Not Allowed", new byte[0], "text/plain", false); return; }
      string host = "";
      foreach (var line in lines) if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) host = line.Substring(5).Trim();
      if (host != "127.0.0.1:" + Port && host != "localhost:" + Port) { Reply(stream, 403, "Forbidden", new byte[0], "text/plain", head); return; }
      // The query is dropped and escapes are decoded; the lookup is an exact ordinal key match, so
      // any path not named by an embedded resource gets 404.
      var path = Uri.UnescapeDataString(parts[1].Split('?')[0]); if (path == "/") path = "/index.html";
      byte[] body;
      if (!Assets.TryGetValue(path, out body)) { Reply(stream, 404, "Not Found", new byte[0], "text/plain", head); return; }
      string mime;
      // The switch is case-sensitive, so ".HTML" falls to application/octet-stream.
      switch (Path.GetExtension(path)) {
        case ".html": mime = "text/html; charset=utf-8"; break;
        case ".css": mime = "text/css; charset=utf-8"; break;
        case ".js": mime = "application/javascript; charset=utf-8"; break;
        case ".svg": mime = "image/svg+xml"; break;
        case ".ttf": mime = "font/ttf"; break;
        case ".png": mime = "image/png"; break;
        case ".webmanifest": mime = "application/manifest+json"; break;
        case ".txt": mime = "text/plain; charset=utf-8"; break;
        default: mime = "application/octet-stream"; break;
      }
      Reply(stream, 200, "OK", body, mime, head);
    }
  } catch (IOException) { } catch (SocketException) { } catch (UriFormatException) {} }

  static void Reply(Stream stream, int code, string reason, byte[] body, string mime, bool head) {
    // Content-Length always gives the full body length, even for HEAD, where the body is not sent.
    var header = "HTTP/1.1 " + code + " " + reason + "\r\n" +
      "Content-Type: " + mime + "\r\nContent-Length: " + body.Length + "\r\n" +
      "Connection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n" +
      "Content-Security-Policy: default-src 'self'; script-src 'self'; worker-src 'self'; child-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; font-src 'self'; connect-src 'self' https:; base-uri 'none'; frame-src 'none'\r\n\r\n";
    var headBytes = Encoding.ASCII.GetBytes(header); stream.Write(headBytes, 0, headBytes.Length);
    if (!head) stream.Write(body, 0, body.Length);
  }
}
