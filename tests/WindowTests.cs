/*
 * End-to-end tests of the running workbench through one shared Window fixture. They cover the
 * title and the frozen host feature flags, staying on its origin, picked and dropped designs,
 * chunk transfer error replies, dropping of a duplicate in-flight request, and saving a package
 * and an effect image through native dialogs. The WindowTests share one workbench, so each test
 * leaves state the others can live with, for example by cancelling staged tokens and relinking the
 * reader. CloseTests starts its own workbench because closing its browser ends the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

public class WindowTests : IClassFixture<Window> {
  private readonly Window window;

  public WindowTests(Window window) {
    this.window = window;
  }

  [Fact]
  public async Task StartServesThePageWithHostFeatures() {
    Assert.Equal("初样", await window.Page.EvaluateExpressionAsync<string>("document.title"));
    Assert.True(await window.Page.EvaluateExpressionAsync<bool>("window.workbenchHostFeatures.streamSave && Object.isFrozen(window.workbenchHostFeatures)"));
  }

  [Fact]
  public async Task PageStaysConfinedToItsOrigin() {
    // The trailing 0 makes the expression return a plain value. The test expects both the popup
    // and the navigation away to be refused.
    await window.Page.EvaluateExpressionAsync("window.open('https://apparel-demo.example/index.html'); location.href = 'https://elsewhere.example/'; 0");
    // A message from a frame of another source must not stage this token.
    string token = Guid.NewGuid().ToString();
    // The srcdoc frame posts cdrStart with the token; if that message were accepted, the Ask below
    // would get the duplicate-transfer reply instead of an empty one.
    await window.Page.EvaluateFunctionAsync("token => new Promise(loaded => { const frame = document.createElement('iframe'); frame.onload = loaded; frame.srcdoc = `<script>window.chrome.webview.postMessage({ op: 'cdrStart', token: '${token}' })<\\/script>`; document.body.append(frame); })", token);
    // Gives the refused popup and navigation time to settle before the page list and URL are
    // checked.
    await Task.Delay(2000);
    Assert.Equal("https://apparel-demo.example/index.html", window.Page.Url);
    Assert.Single(await window.Browser.PagesAsync());
    Assert.Equal("", await window.Ask(new { op = "cdrStart", token }, "cdrAck"));
    // Cancels the staged upload so it does not linger in the shared workbench.
    await window.Post(new { op = "cdrCancel", token });
  }

  [Fact]
  public async Task PickedDesignShowsEveryPage() {
    await window.Pick(Scratch.Sample("two-pages.cdr"));
    await window.Status("two-pages.cdr：共 2 页");
    Assert.Equal(2, await window.Page.EvaluateExpressionAsync<int>("document.querySelectorAll('#pages figure').length"));
  }

  [Fact]
  public async Task PickedDesignErrorsAreShown() {
    string design = Path.Combine(window.Home.Work, "edited.cdr"), other = Path.Combine(window.Home.Work, "other.txt");
    File.Copy(Scratch.Sample("one-page.cdr"), design);
    File.Copy(Scratch.Sample("one-page.cdr"), other);
    await window.Pick(other);
    await window.Status("请重新选择本机的 CDR 原稿。");
    await window.Pick(design);
    await window.Status("edited.cdr：共 1 页");
    File.AppendAllText(design, "edit");
    await window.Page.ClickAsync("#convert");
    await window.Status("原稿已在导入后修改，请重新导入。");
  }

  [Fact]
  public async Task DroppedDesignsShowTheirPages() {
    await window.Drop("one-page.cdr");
    await window.Status("one-page.cdr：共 1 页");
    await window.Drop("large-two-pages.cdr");
    await window.Status("large-two-pages.cdr：共 2 页");
  }

  [Fact]
  public async Task ChunkErrorsAreAnswered() {
    string token = Guid.NewGuid().ToString();
    Assert.Equal("", await window.Ask(new { op = "cdrStart", token }, "cdrAck"));
    Assert.Equal("重复的原稿传输。", await window.Ask(new { op = "cdrStart", token }, "cdrAck"));
    // 700004 base64 characters decode to 700004 / 4 × 3 = 525003 bytes, and the reply shows this
    // is over the workbench's chunk limit.
    Assert.Equal("原稿分块过大。", await window.Ask(new { op = "cdrChunk", token, data = new string('A', 700004) }, "cdrAck"));
    await window.Post(new { op = "cdrCancel", token });
    // After cdrCancel the token is gone for both further chunks and vectorStream.
    Assert.Equal("原稿传输已中断。", await window.Ask(new { op = "cdrChunk", token, data = "AAAA" }, "cdrAck"));
    Assert.Equal("原稿传输已中断，请重试。", await window.Ask(new { op = "vectorStream", id = "x", token }, "vector"));
  }

  [Fact]
  public async Task SecondRequestWithAnIdInFlightIsDropped() {
    // A slow reader keeps the first request in flight while the second arrives.
    string reader = window.Home.Reader;
    // Deleting the symlink leaves /usr/bin/cdr2xhtml untouched; the script put in its place sleeps
    // 2 s and then runs the real reader.
    File.Delete(reader);
    File.WriteAllText(reader, "#!/bin/sh\nsleep 2\nexec cdr2xhtml \"$@\"\n");
    Process.Start("chmod", "+x " + reader).WaitForExit();
    // Three vector requests go out: a, a, b. Replies are collected until b answers, so "a,b" shows
    // the second a, sent while the first was still in flight, got no reply.
    string seen = await window.Page.EvaluateFunctionAsync<string>(@"data => new Promise(done => {
      const host = window.chrome.webview, seen = [];
      host.addEventListener('message', function reply(event) {
        if (event.data.op !== 'vector') return;
        seen.push(event.data.id);
        if (event.data.id === 'b') { host.removeEventListener('message', reply); done(seen.join()); }
      });
      for (const id of ['a', 'a', 'b']) host.postMessage({ op: 'vector', id, data });
    })", Convert.ToBase64String(File.ReadAllBytes(Scratch.Sample("one-page.cdr"))));
    // Restores the linked reader for the other tests that share this workbench.
    File.Delete(reader);
    window.Home.LinkReader();
    Assert.Equal("a,b", seen);
  }

  [Fact]
  public async Task SamplePackageIsSavedThroughTheDialog() {
    await window.Pick(Scratch.Sample("two-pages.cdr"));
    await window.Status("two-pages.cdr：共 2 页");
    string target = Path.Combine(window.Home.Work, "package.zip");
    await window.Page.ClickAsync("#savePackage");
    // While the save dialog is still open, a second save request is refused.
    Assert.Equal("请先完成当前保存操作，再重试。", await window.Ask(new { op = "save", name = "again.zip", data = "" }, "saved"));
    Window.Answer("保存试样包", target);
    await window.Status("已保存至 " + target);
    using (ZipArchive package = ZipFile.OpenRead(target)) {
      // Entries are named after the design and its page number, in page order.
      Assert.Equal(new[] { "two-pages-1.svg", "two-pages-2.svg" }, package.Entries.Select(entry => entry.FullName));
      using (var page = new StreamReader(package.Entries[1].Open())) Assert.Contains("#0000ff", page.ReadToEnd());
    }
    Assert.Equal("保存失败：不支持的保存格式。", await window.Ask(new { op = "save", name = "package.txt", data = "" }, "saved"));
  }

  [Fact]
  public async Task EffectImageIsSavedThroughTheDialog() {
    await window.Drop("one-page.cdr");
    await window.Status("one-page.cdr：共 1 页");
    string target = Path.Combine(window.Home.Work, "effect.png");
    await window.Page.ClickAsync("#pages button");
    Window.Answer("保存效果图", target);
    await window.Status("已保存至 " + target);
    byte[] png = File.ReadAllBytes(target);
    // 0x89 is the first byte of the PNG signature, and bytes 16 to 19 hold the big-endian IHDR
    // width, which the test expects to be 576 pixels.
    Assert.Equal(0x89, png[0]);
    Assert.Equal(576, png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19]);
  }
}

public class CloseTests {
  [Fact]
  public async Task CloseRemovesStagedUploads() {
    var window = new Window();
    await window.InitializeAsync();
    Assert.Equal("", await window.Ask(new { op = "cdrStart", token = Guid.NewGuid().ToString() }, "cdrAck"));
    // cdrStart stages exactly one temp file under TMPDIR, and closing the browser must remove it.
    Assert.Single(Directory.GetFiles(window.Home.Temp, "MenswearCDR-*.tmp"));
    await window.Browser.CloseAsync();
    // Ended reports whether the process exited within 20 seconds after its browser went away.
    Assert.True(window.Ended());
    Assert.Empty(Directory.GetFiles(window.Home.Temp, "MenswearCDR-*.tmp"));
    await window.DisposeAsync();
  }
}
