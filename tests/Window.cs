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
  public Process Process;
  public IBrowser Browser;
  public IPage Page;

  public async Task InitializeAsync() {
    Process = Home.Start("");
    string port = Path.Combine(Home.Data, "MenswearDesignTrial", "WebView", "DevToolsActivePort");
    for (int i = 0; Browser == null; i++) {
      await Task.Delay(500);
      if (i > 120) throw new TimeoutException("The workbench's browser did not start.");
      string[] lines = File.Exists(port) ? File.ReadAllLines(port) : new string[0];
      if (lines.Length == 2) Browser = await Puppeteer.ConnectAsync(new ConnectOptions { BrowserWSEndpoint = "ws://127.0.0.1:" + lines[0] + lines[1], DefaultViewport = null });
    }
    for (int i = 0; Page == null; i++) {
      if (i > 120) throw new TimeoutException("The workbench did not show its page.");
      Page = (await Browser.PagesAsync()).FirstOrDefault(p => p.Url == "https://apparel-demo.example/index.html");
      await Task.Delay(250);
    }
    await Page.WaitForFunctionAsync("() => document.readyState === 'complete'");
  }

  public Task Status(string text) {
    return Page.WaitForFunctionAsync("text => document.getElementById('status').innerText.includes(text)", new WaitForFunctionOptions { Timeout = 60000 }, text);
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

  public Task Drop(string sample) {
    return Page.EvaluateFunctionAsync(@"(data, name) => {
      const transfer = new DataTransfer();
      transfer.items.add(new File([Uint8Array.from(atob(data), c => c.charCodeAt(0))], name));
      document.body.dispatchEvent(new DragEvent('drop', { dataTransfer: transfer, bubbles: true, cancelable: true }));
    }", Convert.ToBase64String(File.ReadAllBytes(Scratch.Sample(sample))), sample);
  }

  public async Task DisposeAsync() {
    try { await Browser.CloseAsync(); } catch (Exception) { }
    if (!Process.WaitForExit(20000)) Process.Kill();
    Home.Dispose();
  }
}
