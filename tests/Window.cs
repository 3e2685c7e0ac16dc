/*
 * Starts the workbench with a linked reader in a fresh Scratch home and waits for its Chromium to
 * write DevToolsActivePort. It then connects PuppeteerSharp to that browser and finds the
 * workbench page by its URL. Tests drive the page through helpers that post messages over
 * window.chrome.webview, wait for status text, pick or drop sample files, and answer native save
 * dialogs with xdotool. InitializeAsync must run before any helper. DisposeAsync closes the
 * browser, waits for the workbench through Ended, and deletes the home.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PuppeteerSharp;
using Xunit;

/// <summary>
/// Workbench.exe started as a person starts it, with its page driven through the DevTools port of
/// the Chromium it started (DevToolsActivePort in its profile folder).
/// </summary>
public sealed class Window : IAsyncLifetime {
  public readonly Scratch Home = new Scratch(true);
  /// <summary>Starts the workbench and returns what waits for it to end.</summary>
  public Func<Scratch, Func<bool>> Launch = home => {
    Process process = home.Start("");
    return () => process.WaitForExit(20000);
  };
  public Func<bool> Ended;
  public IBrowser Browser;
  public IPage Page;

  public async Task InitializeAsync() {
    Ended = Launch(Home);
    string port = Path.Combine(Home.Data, "MenswearDesignTrial", "WebView", "DevToolsActivePort");
    // Polls every 500 ms and gives up once i passes 120, about a minute after launch.
    for (int i = 0; Browser == null; i++) {
      await Task.Delay(500);
      if (i > 120) throw new TimeoutException("The workbench's browser did not start.");
      string[] lines = File.Exists(port) ? File.ReadAllLines(port) : new string[0];
      if (lines.Length == 2) Browser = await Puppeteer.ConnectAsync(new ConnectOptions { BrowserWSEndpoint = "ws://127.0.0.1:" + lines[0] + lines[1], DefaultViewport = null });
    }
    for (int i = 0; Page == null; i++) {
      if (i > 120) throw new TimeoutException("The workbench did not show its page.");
      // The browser may list the page before it reaches the workbench URL, so this retries every
      // 250 ms, about 30 seconds in all.
      Page = (await Browser.PagesAsync()).FirstOrDefault(p => p.Url == "https://apparel-demo.example/index.html");
      await Task.Delay(250);
    }
    await Page.WaitForFunctionAsync("() => document.readyState === 'complete'");
  }

  public Task Status(string text) {
    // Only the newest child of #status counts, so an older message with the same text cannot
    // satisfy the wait; the wait lasts up to 60 seconds.
    return Page.WaitForFunctionAsync("text => document.getElementById('status').lastElementChild?.textContent === text", new WaitForFunctionOptions { Timeout = 60000 }, text);
  }

  public Task Post(object message) {
    return Page.EvaluateFunctionAsync("message => window.chrome.webview.postMessage(message)", message);
  }

  /// <summary>Posts a message as the page does and returns the error or message of the first reply of that op.</summary>
  public Task<string> Ask(object message, string op) {
    return Page.EvaluateFunctionAsync<string>(@"(message, op) => new Promise(resolve => {
      const host = window.chrome.webview;
      host.addEventListener('message', function reply(event) {
        if (event.data.op !== op) return;
        host.removeEventListener('message', reply);
        resolve(event.data.error || event.data.message || '');
      });
      host.postMessage(message);
    })", message, op);
  }

  public async Task Pick(string path) {
    // Clearing the input first lets the same path be picked again as a fresh choice.
    await Page.EvaluateExpressionAsync("document.getElementById('pick').value = ''");
    await (await Page.QuerySelectorAsync("#pick")).UploadFileAsync(path);
  }

  public Task Drop(string sample) {
    // The page cannot read the test's disk, so the sample is passed as base64 and rebuilt into a
    // File inside the page. The synthetic drop then bubbles up from body.
    return Page.EvaluateFunctionAsync(@"(data, name) => {
      const transfer = new DataTransfer();
      transfer.items.add(new File([Uint8Array.from(atob(data), c => c.charCodeAt(0))], name));
      document.body.dispatchEvent(new DragEvent('drop', { dataTransfer: transfer, bubbles: true, cancelable: true }));
    }", Convert.ToBase64String(File.ReadAllBytes(Scratch.Sample(sample))), sample);
  }

  /// <summary>Answers the save dialog of that title with a path, through the keyboard.</summary>
  public static void Answer(string title, string path) {
    // The loop makes up to 150 tries, 0.2 s apart, to find and focus a visible window whose name
    // matches TITLE. It then selects the filename field with ctrl+a, types TARGET and presses
    // Return. The title and path reach bash through environment variables rather than being
    // spliced into the command.
    var answer = new ProcessStartInfo("bash", "-c \"for i in $(seq 150); do for w in $(xdotool search --onlyvisible --name .); do [[ $(xdotool getwindowname $w) == $TITLE ]] && xdotool windowfocus --sync $w && break 2; done; sleep 0.2; done; xdotool key --clearmodifiers ctrl+a type --delay 20 $TARGET; xdotool key Return\"") { UseShellExecute = false };
    answer.EnvironmentVariables["TITLE"] = title;
    answer.EnvironmentVariables["TARGET"] = path;
    Process.Start(answer).WaitForExit();
  }

  /// <summary>
  /// Close errors are ignored because the browser may already be closed, as in CloseTests. Closing
  /// it is what makes the workbench close its form and end.
  /// </summary>
  public async Task DisposeAsync() {
    try { await Browser.CloseAsync(); } catch (Exception) { }
    Ended();
    Home.Dispose();
  }
}
