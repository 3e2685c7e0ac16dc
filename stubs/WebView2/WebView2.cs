/*
 * Stand-in for the Microsoft.Web.WebView2 WinForms control where the real one cannot run (Mono on
 * Linux: no Edge runtime). It hands the page to Debian's Chromium through PuppeteerSharp, shown as a
 * window without tabs or address bar over the control's area, and maps the members the workbench
 * calls onto the DevTools protocol. Events are raised on the control's UI thread, as WebView2 does.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    public CoreWebView2 CoreWebView2 { get; private set; }

    /// <summary>
    /// A null environment throws a NullReferenceException here at
    /// environment.BrowserExecutableFolder, while WebView2 takes null to mean the default
    /// environment.
    /// </summary>
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      if (CoreWebView2 != null) return;
      Rectangle area = RectangleToScreen(ClientRectangle);
      IBrowser browser = await Puppeteer.LaunchAsync(new LaunchOptions {
        ExecutablePath = Path.Combine(environment.BrowserExecutableFolder ?? "/usr/bin", "chromium"),
        UserDataDir = environment.UserDataFolder,
        Headless = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")),
        DefaultViewport = null,
        IgnoredDefaultArgs = new[] { "--enable-automation", "about:blank" },
        Args = new[] { "--no-sandbox", "--test-type", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-first-run",
          "--app=data:text/html,", "--window-position=" + area.X + "," + area.Y, "--window-size=" + area.Width + "," + area.Height }
      });
      CoreWebView2 core = new CoreWebView2(this, browser, (await browser.PagesAsync())[0]);
      await core.AttachAsync();
      CoreWebView2 = core;
    }

    protected override void Dispose(bool disposing) {
      if (disposing && CoreWebView2 != null) CoreWebView2.Close();
      base.Dispose(disposing);
    }
  }
}

namespace Microsoft.Web.WebView2.Core {
  public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

  public class CoreWebView2Environment {
    internal string BrowserExecutableFolder, UserDataFolder;

    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) {
      return Task.FromResult(new CoreWebView2Environment { BrowserExecutableFolder = browserExecutableFolder, UserDataFolder = userDataFolder });
    }
  }

  /// <summary>
  /// These flags are only stored in this stub and change nothing in the browser, whereas WebView2
  /// applies them to the status bar, host objects, context menus, DevTools and accelerator keys.
  /// </summary>
  public class CoreWebView2Settings {
    public bool IsStatusBarEnabled { get; set; }
    public bool AreHostObjectsAllowed { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool AreDevToolsEnabled { get; set; }
    public bool AreBrowserAcceleratorKeysEnabled { get; set; }
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
  }

  /// <summary>
  /// WebView2's arguments also carry the requested Uri and a NewWindow to host it; here only
  /// Handled exists, and a handled popup is closed after it has already opened.
  /// </summary>
  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    public bool Handled { get; set; }
  }

  /// <summary>
  /// Empty here, so handlers cannot tell success from failure as they can with WebView2's IsSuccess
  /// and WebErrorStatus.
  /// </summary>
  public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    public string Source { get; internal set; }
    public string WebMessageAsJson { get; internal set; }
    public IReadOnlyList<object> AdditionalObjects { get; internal set; }
  }

  public class CoreWebView2File {
    public string Path { get; internal set; }
  }

  public class CoreWebView2 {
    /// <summary>
    /// Gives the page window.chrome.webview. Posted messages go to the host one at a time, in order;
    /// the additional objects of the one in flight wait in window.__webviewObjects for their paths.
    /// </summary>
    private const string Bridge = @"(() => {
  const hub = new EventTarget(), place = location;
  let queue = Promise.resolve();
  const send = (message, objects) => {
    const json = JSON.stringify(message);
    queue = queue.then(() => { window.__webviewObjects = objects; return window.__webviewPost(place.href, json, objects.length); }).catch(() => {});
  };
  hub.postMessage = message => send(message, []);
  hub.postMessageWithAdditionalObjects = (message, objects) => send(message, Array.from(objects));
  hub.deliver = json => hub.dispatchEvent(new MessageEvent('message', { data: JSON.parse(json) }));
  window.chrome = window.chrome || {};
  window.chrome.webview = hub;
})()";
    private readonly Control control;
    private readonly IBrowser browser;
    private readonly IPage page;
    private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private Task posting = Task.CompletedTask;

    internal CoreWebView2(Control control, IBrowser browser, IPage page) {
      this.control = control;
      this.browser = browser;
      this.page = page;
    }

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

    internal async Task AttachAsync() {
      await page.ExposeFunctionAsync<string, string, int, Task<bool>>("__webviewPost", Receive);
      await page.EvaluateExpressionOnNewDocumentAsync(Bridge);
      await page.SetRequestInterceptionAsync(true);
      page.Request += async (sender, e) => await Serve(e.Request);
      page.Load += (sender, e) => Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()));
      browser.Disconnected += (sender, e) => Raise(() => control.FindForm()?.Close());
      page.Popup += (sender, e) => {
        var args = new CoreWebView2NewWindowRequestedEventArgs();
        control.Invoke(new Action(() => NewWindowRequested?.Invoke(this, args)));
        if (args.Handled) e.PopupPage.CloseAsync();
      };
    }

    /// <summary>
    /// accessKind is ignored in this stub, whereas WebView2 uses it to decide whether other origins
    /// may load from the mapped host.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) {
      folders[hostName] = Path.GetFullPath(folderPath);
    }

    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
      return (await page.EvaluateExpressionOnNewDocumentAsync(javaScript)).Identifier;
    }

    /// <summary>
    /// A failed navigation is swallowed here, while WebView2 reports it through NavigationCompleted
    /// with IsSuccess false.
    /// </summary>
    public void Navigate(string uri) {
      page.GoToAsync(uri).ContinueWith(t => t.Exception);
    }

    public void PostWebMessageAsJson(string webMessageAsJson) {
      posting = posting.ContinueWith(t => page.EvaluateFunctionAsync("json => window.chrome.webview.deliver(json)", webMessageAsJson)).Unwrap();
    }

    /// <summary>The result comes back as JSON, "null" for undefined, as WebView2 returns it.</summary>
    public Task<string> ExecuteScriptAsync(string javaScript) {
      return page.EvaluateFunctionAsync<string>("script => { const value = (0, eval)(script); return value === undefined ? 'null' : JSON.stringify(value); }", javaScript);
    }

    internal void Close() {
      browser.CloseAsync().Wait(5000);
    }

    /// <summary>Events that arrive while the control is going away are dropped.</summary>
    private void Raise(Action handler) {
      try { control.BeginInvoke(handler); } catch (InvalidOperationException) { }
    }

    private async Task<bool> Receive(string source, string json, int count) {
      var objects = new List<object>();
      for (int i = 0; i < count; i++) {
        var handle = await page.Client.SendAsync("Runtime.evaluate", new Dictionary<string, object> { { "expression", "window.__webviewObjects[" + i + "]" } });
        var info = await page.Client.SendAsync("DOM.getFileInfo", new Dictionary<string, object> { { "objectId", handle.Value.GetProperty("result").GetProperty("objectId").GetString() } });
        objects.Add(new CoreWebView2File { Path = info.Value.GetProperty("path").GetString() });
      }
      var args = new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = json, AdditionalObjects = objects };
      Raise(() => WebMessageReceived?.Invoke(this, args));
      return true;
    }

    /// <summary>
    /// Top-level navigations are offered to NavigationStarting first; requests to a mapped host are
    /// answered from its folder, so the page keeps that origin.
    /// </summary>
    private async Task Serve(IRequest request) {
      try {
        if (request.IsNavigationRequest && request.Frame.ParentFrame == null) {
          var args = new CoreWebView2NavigationStartingEventArgs { Uri = request.Url };
          control.Invoke(new Action(() => NavigationStarting?.Invoke(this, args)));
          if (args.Cancel) { await request.AbortAsync(RequestAbortErrorCode.Aborted); return; }
        }
        Uri uri = new Uri(request.Url);
        string folder;
        if (!folders.TryGetValue(uri.Host, out folder)) { await request.ContinueAsync(); return; }
        string file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
        if (!file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file)) {
          await request.RespondAsync(new ResponseData { Status = HttpStatusCode.NotFound });
          return;
        }
        string extension = Path.GetExtension(file);
        string type = extension == ".html" ? "text/html; charset=utf-8" : extension == ".js" ? "text/javascript" : "application/octet-stream";
        await request.RespondAsync(new ResponseData { Status = HttpStatusCode.OK, ContentType = type, BodyData = File.ReadAllBytes(file) });
      } catch (Exception) {
      }
    }
  }
}
