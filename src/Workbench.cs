/*
 * Hosts a restricted WebView2 page and acts as its backend through JSON web messages. The page
 * uploads source files in chunks into temporary staging files keyed by a GUID token, then asks for
 * a conversion or a save by op name. Conversions run one at a time. Each copies its source into a
 * fresh temp folder, checks it against the SHA-256 hash the page sent as its id, and relaunches
 * this executable with a convert switch. Pages and matching preview images go back as Base64.
 * Saves go through a dialog into a temp file beside the target, which is then moved into place,
 * and the busy state is reported to the update component.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class Workbench : Form {
  /// <summary>
  /// Navigations and messages are accepted only when their URI starts with this origin plus a
  /// slash, so a host name that merely begins with the same letters fails the check.
  /// </summary>
  private const string Origin = "https://apparel-demo.example";
  private readonly WebView2 web = new WebView2();
  private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
  /// <summary>
  /// Ids of conversions in flight; a second request with the same id while one runs is dropped
  /// without reply.
  /// </summary>
  private readonly HashSet<string> running = new HashSet<string>();
  /// <summary>
  /// Staging files from chunked uploads, keyed by the page's GUID token. Each is opened
  /// DeleteOnClose, so disposing it also removes its file. Entries leave the map when consumed,
  /// cancelled or at close.
  /// </summary>
  private readonly Dictionary<string, FileStream> transfers = new Dictionary<string, FileStream>();
  /// <summary>
  /// Only one conversion may use the converter at a time; other requests wait here for the slot.
  /// </summary>
  private readonly SemaphoreSlim corelSlot = new SemaphoreSlim(1);
  /// <summary>
  /// Set while a save dialog is open; it refuses a second save and marks the window busy for
  /// updates.
  /// </summary>
  private bool showingSave;

  public Workbench() {
    Text = "初样";
    try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
    MinimumSize = new Size(960, 640);
    StartPosition = FormStartPosition.CenterScreen;
    Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
    // Example: a 1920x1040 working area gives a restored size of min(1600, 1728)=1600 by min(960,
    // 936)=936 and then opens maximized; only areas larger in both directions get a fixed
    // 1920x1080.
    if (work.Width <= 1920 || work.Height <= 1080) {
      Size = new Size(Math.Max(960, Math.Min(1600, work.Width * 90 / 100)), Math.Max(640, Math.Min(960, work.Height * 90 / 100)));
      WindowState = FormWindowState.Maximized;
    } else {
      Size = new Size(1920, 1080);
    }
    web.Dock = DockStyle.Fill;
    Controls.Add(web);
    // Disposing the staging streams deletes their temp files, since they were opened with
    // DeleteOnClose.
    FormClosed += delegate {
      foreach (FileStream stage in transfers.Values) stage.Dispose();
      transfers.Clear();
    };
    // Setup waits until the form is shown; any failure inside StartAsync is reported and closes
    // the form.
    Shown += async delegate { await StartAsync(); };
  }

  private async Task StartAsync() {
    try {
      string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MenswearDesignTrial", "WebView");
      // A fixed profile folder under local app data keeps the page's storage between runs.
      CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile);
      await web.EnsureCoreWebView2Async(environment);
      CoreWebView2 core = web.CoreWebView2;
      // Serves the web folder next to the executable under the host of Origin, so the page loads
      // from disk but keeps one fixed origin.
      core.SetVirtualHostNameToFolderMapping("apparel-demo.example", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web"), CoreWebView2HostResourceAccessKind.DenyCors);
      core.Settings.IsStatusBarEnabled = false;
      // With host objects, menus, dev tools and browser keys off, the page reaches the host only
      // through web messages.
      core.Settings.AreHostObjectsAllowed = false;
      core.Settings.AreDefaultContextMenusEnabled = false;
      core.Settings.AreDevToolsEnabled = false;
      core.Settings.AreBrowserAcceleratorKeysEnabled = false;
      core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
        if (!e.Uri.StartsWith(Origin + "/", StringComparison.Ordinal)) e.Cancel = true;
      };
      core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
      // Runs before page scripts in every document, telling the page that streamed saves are
      // available; freezing the object keeps scripts from changing it.
      await core.AddScriptToExecuteOnDocumentCreatedAsync("window.workbenchHostFeatures=Object.freeze({streamSave:true})");
      core.WebMessageReceived += async delegate(object s, CoreWebView2WebMessageReceivedEventArgs e) {
        // Messages from other sources, and the bare update string, get no handling in this
        // handler.
        if (!e.Source.StartsWith(Origin + "/", StringComparison.Ordinal) || e.WebMessageAsJson == "\"apply-client-update\"") return;
        string id = null, work = null;
        bool holding = false;
        FileStream staged = null;
        try {
          // Every value must be a string; JSON that is not a flat object of strings throws and,
          // with id still null, is dropped without reply.
          Dictionary<string, string> data = json.Deserialize<Dictionary<string, string>>(e.WebMessageAsJson);
          if (!data.ContainsKey("op")) return;
          if (data["op"] == "cdrStart" || data["op"] == "cdrChunk" || data["op"] == "cdrCancel") { ReceiveBlock(core, data); return; }
          if (data["op"] == "save") {
            string name = Path.GetFileName(data["name"]);
            string content = data["data"];
            // BeginInvoke moves the save onto the UI thread because it shows a modal dialog; the
            // Base64 is decoded only inside write, after a file is chosen.
            BeginInvoke(new Action(delegate { SaveRequest(name, delegate(Stream output) {
              byte[] bytes = Convert.FromBase64String(content);
              output.Write(bytes, 0, bytes.Length);
            }, true); }));
            return;
          }
          if (data["op"] == "saveTransfer") {
            FileStream image;
            // The stream leaves the map before the save, so no later message can use it; the using
            // block disposes it and deletes its file even when the dialog is cancelled.
            if (!transfers.TryGetValue(data["token"], out image)) return;
            transfers.Remove(data["token"]);
            string name = Path.GetFileName(data["name"]);
            BeginInvoke(new Action(delegate { using (image) { image.Position = 0; SaveRequest(name, output => image.CopyTo(output), false); } }));
            return;
          }
          if (data["op"] != "vector" && data["op"] != "vectorFile" && data["op"] != "vectorStream") return;
          id = data["id"];
          if (data["op"] == "vectorStream") {
            // A missing token means the upload was cancelled or never started; the error is sent
            // back under this id.
            if (!transfers.TryGetValue(data["token"], out staged)) throw new IOException("原稿传输已中断，请重试。");
            transfers.Remove(data["token"]);
          }
          // On a duplicate id the staged stream taken above is still disposed by the outer
          // finally.
          if (!running.Add(id)) return;
          try {
            string source = null;
            if (data["op"] == "vectorFile") {
              // A file picked in the page must arrive as exactly one WebView2 file object with a
              // .cdr extension; its local path is then read directly.
              CoreWebView2File selected = e.AdditionalObjects.Count == 1 ? e.AdditionalObjects[0] as CoreWebView2File : null;
              if (selected == null || !string.Equals(Path.GetExtension(selected.Path), ".cdr", StringComparison.OrdinalIgnoreCase)) throw new IOException("请重新选择本机的 CDR 原稿。");
              source = selected.Path;
            }
            await corelSlot.WaitAsync();
            // Set only after the wait completes, so the outer finally releases the slot exactly
            // once.
            holding = true;
            // A fresh folder per request keeps converter output from different runs apart.
            work = Path.Combine(Path.GetTempPath(), "MenswearCorel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            string target = Path.Combine(work, "source.cdr");
            // Picked files and streamed uploads are hashed after copying, so a source edited since
            // import fails; the id must equal the SHA-256 hex of the bytes, in any letter case.
            // Inline Base64 data is written without this check.
            if (source != null || staged != null) await Task.Run(delegate {
              if (source != null) File.Copy(source, target);
              else { staged.Position = 0; using (FileStream stored = File.Create(target)) staged.CopyTo(stored); }
              using (FileStream copy = File.OpenRead(target))
              using (SHA256 sha = SHA256.Create()) {
                string actual = BitConverter.ToString(sha.ComputeHash(copy)).Replace("-", "");
                if (!string.Equals(actual, id, StringComparison.OrdinalIgnoreCase)) throw new IOException("原稿已在导入后修改，请重新导入。");
              }
            });
            else File.WriteAllBytes(target, Convert.FromBase64String(data["data"]));
            string exe = Application.ExecutablePath;
            string[] pages = await Task.Run(() => RunConverter(exe, work));
            // Proofs come from the same ordinal-sorted SVG list as the pages, so proofs[i] is the
            // PNG beside pages[i], or null where none was written.
            if (!IsDisposed) core.PostWebMessageAsJson(json.Serialize(new { op = "vector", id = id, pages = pages, proofs = Directory.GetFiles(work, "*.svg").OrderBy(x => x, StringComparer.Ordinal).Select(x => Path.ChangeExtension(x, ".png")).Select(x => File.Exists(x) ? Convert.ToBase64String(File.ReadAllBytes(x)) : null).ToArray() }));
          } finally {
            // Freeing the id lets the same file be converted again later.
            running.Remove(id);
          }
        } catch (Exception error) {
          // A reply goes out only once an id was read; earlier failures have no request to answer.
          if (id != null && !IsDisposed) core.PostWebMessageAsJson(json.Serialize(new { op = "vector", id = id, error = error.Message }));
        } finally {
          if (staged != null) staged.Dispose();
          if (holding) corelSlot.Release();
          // Only top-level files are deleted before the folder; if cleanup fails, the folder stays
          // in temp.
          if (work != null) try {
            foreach (string file in Directory.GetFiles(work)) File.Delete(file);
            Directory.Delete(work);
          } catch (IOException) {
          } catch (UnauthorizedAccessException) {
          }
        }
      };
      core.Navigate(Origin + "/index.html");
      // The update check counts the window busy while a save dialog is open, a conversion runs, or
      // any upload is staged.
      ClientUpdates.Start(this, web, delegate { return showingSave || running.Count != 0 || transfers.Count != 0; });
    } catch (Exception error) {
      MessageBox.Show("初样启动失败。请确认安装了 Microsoft Edge WebView2 运行时。\n" + error.Message, Text);
      Close();
    }
  }

  /// <summary>
  /// Start creates an empty staging file for a token, each chunk appends its decoded bytes in
  /// arrival order, and cancel discards the file. Start and chunk always answer with cdrAck
  /// carrying the token and an error or null. Cancel sends no reply, and a token that is not a
  /// hyphenated GUID is dropped silently.
  /// </summary>
  private void ReceiveBlock(CoreWebView2 core, Dictionary<string, string> data) {
    string token = data["token"], message = null;
    Guid parsed;
    if (!Guid.TryParseExact(token, "D", out parsed)) return;
    try {
      if (data["op"] == "cdrStart") {
        if (transfers.ContainsKey(token)) throw new IOException("重复的原稿传输。");
        string staged = Path.Combine(Path.GetTempPath(), "MenswearCDR-" + Guid.NewGuid().ToString("N") + ".tmp");
        transfers.Add(token, new FileStream(staged, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.DeleteOnClose));
      } else if (data["op"] == "cdrCancel") {
        FileStream stage;
        if (transfers.TryGetValue(token, out stage)) { transfers.Remove(token); stage.Dispose(); }
        return;
      } else {
        FileStream stage;
        if (!transfers.TryGetValue(token, out stage)) throw new IOException("原稿传输已中断。");
        // 700000 Base64 characters decode to at most 525000 bytes; the length is checked before
        // decoding.
        if (data["data"].Length > 700000) throw new IOException("原稿分块过大。");
        byte[] bytes = Convert.FromBase64String(data["data"]);
        stage.Write(bytes, 0, bytes.Length);
      }
    } catch (Exception error) { message = error.Message; }
    core.PostWebMessageAsJson(json.Serialize(new { op = "cdrAck", token = token, error = message }));
  }

  /// <summary>
  /// Accepts only .png or .zip names and passes write a stream to a temp file in the chosen folder;
  /// the file replaces the target only after write returns, so a failed write leaves an existing
  /// file untouched. The page always gets a saved message: cancelled, saved with path, or failed.
  /// </summary>
  private void SaveRequest(string name, Action<Stream> write, bool sample) {
    if (showingSave) {
      web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { op = "saved", message = "请先完成当前保存操作，再重试。" }));
      return;
    }
    showingSave = true;
    string status = "已取消保存。";
    string staged = null;
    try {
      bool png = name.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
      if (!png && !name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) throw new IOException("不支持的保存格式。");
      using (SaveFileDialog dialog = new SaveFileDialog()) {
        dialog.Title = sample ? "保存试样包" : "保存效果图";
        dialog.FileName = name;
        dialog.Filter = png ? "PNG 图片|*.png" : "ZIP 压缩包|*.zip";
        dialog.DefaultExt = png ? "png" : "zip";
        if (dialog.ShowDialog(this) == DialogResult.OK) {
          string target = dialog.FileName;
          // Staging in the target's own folder keeps the final Replace or Move on one volume.
          staged = Path.Combine(Path.GetDirectoryName(target), "." + Guid.NewGuid().ToString("N") + ".tmp");
          using (FileStream output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None)) write(output);
          // File.Replace needs an existing target, so a new name is moved instead.
          if (File.Exists(target)) File.Replace(staged, target, null);
          else File.Move(staged, target);
          // Cleared so the finally block does not delete the file just moved into place.
          staged = null;
          status = "已保存至 " + target;
        }
      }
    } catch (Exception error) {
      status = "保存失败：" + error.Message;
    } finally {
      showingSave = false;
      if (staged != null && File.Exists(staged)) try { File.Delete(staged); } catch (IOException) {}
      if (!IsDisposed) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { op = "saved", message = status }));
    }
  }

  /// <summary>
  /// Every second the SVG and PNG files in the folder are counted; any change restarts the quiet
  /// timer, and 90 seconds without change kills the process. Example: output grows until 40s and
  /// then stops, so the kill comes at about 130s. A nonzero exit uses the text of error.txt as the
  /// message; success returns the SVG pages as Base64 in ordinal name order.
  /// </summary>
  private static string[] RunConverter(string exe, string work) {
    using (Process process = Process.Start(new ProcessStartInfo(exe, "--convert \"" + work + "\"") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden })) {
      Stopwatch quiet = Stopwatch.StartNew();
      int generated = 0;
      while (!process.WaitForExit(1000)) {
        int current = Directory.GetFiles(work, "*.svg").Length + Directory.GetFiles(work, "*.png").Length;
        if (current != generated) { generated = current; quiet.Restart(); }
        if (quiet.Elapsed.TotalSeconds < 90) continue;
        process.Kill(); process.WaitForExit();
        throw new TimeoutException("CorelDRAW 导出超时，请检查 CorelDRAW 是否有提示窗口。");
      }
      if (process.ExitCode != 0) {
        string error = Path.Combine(work, "error.txt");
        throw new IOException(File.Exists(error) ? File.ReadAllText(error) : "CorelDRAW 未能导出此款。");
      }
    }
    string[] files = Directory.GetFiles(work, "*.svg").OrderBy(x => x, StringComparer.Ordinal).ToArray();
    if (files.Length == 0) throw new IOException("CorelDRAW 没有返回矢量页。");
    return files.Select(x => Convert.ToBase64String(File.ReadAllBytes(x))).ToArray();
  }
}
