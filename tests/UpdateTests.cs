/*
 * Checks that a release feed newer than the installed version makes the page show its update
 * button, and that clicking it while an upload is staged only changes its label. A 2.0.0 package
 * and its releases.win.json are written to a folder feed, and environment variables point the
 * workbench at that feed and at the scratch profile. Velopack is given a test locator that claims
 * 1.0.0 is installed. Window.Launch is replaced so the Workbench form runs on an STA thread inside
 * this process rather than as a separate process.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velopack;
using Velopack.Locators;
using Xunit;

public class UpdateTests {
  /// <summary>
  /// The workbench runs in this process, where Velopack's TestVelopackLocator stands in for an
  /// installation, against a release feed in a folder holding version 2.0.0.
  /// </summary>
  [Fact]
  public async Task NewerReleaseRevealsTheButtonWhichWaitsWhileBusy() {
    var window = new Window();
    string feed = Path.Combine(window.Home.Root, "feed"), package = Path.Combine(feed, "Workbench-2.0.0-full.nupkg");
    Directory.CreateDirectory(feed);
    using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create))
    using (var nuspec = new StreamWriter(zip.CreateEntry("Workbench.nuspec").Open())) {
      nuspec.Write("<?xml version=\"1.0\"?><package><metadata><id>Workbench</id><version>2.0.0</version></metadata></package>");
    }
    byte[] bytes = File.ReadAllBytes(package);
    // The feed entry must describe the package just written: its byte size and its SHA1 and SHA256
    // digests as uppercase hex with the dashes removed.
    string sha1 = BitConverter.ToString(SHA1.Create().ComputeHash(bytes)).Replace("-", ""), sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "");
    File.WriteAllText(Path.Combine(feed, "releases.win.json"), "{\"Assets\":[{\"PackageId\":\"Workbench\",\"Version\":\"2.0.0\",\"Type\":\"Full\",\"FileName\":\"Workbench-2.0.0-full.nupkg\",\"SHA1\":\"" + sha1 + "\",\"SHA256\":\"" + sha256 + "\",\"Size\":" + bytes.Length + "}]}");
    Environment.SetEnvironmentVariable("WORKBENCH_UPDATE_FEED", feed);
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", window.Home.Data);
    // Velopack's net472 build takes Mono for Windows (channel "win"), so Run ends calling shell32 for
    // the app's user model id, after it has set the locator.
    try { VelopackApp.Build().SetLocator(new TestVelopackLocator("Workbench", "1.0.0", Path.Combine(window.Home.Root, "packages"), null)).Run(); } catch (DllNotFoundException) { }
    // The returned waiter joins the UI thread for up to 20 seconds; DisposeAsync calls it through
    // Ended after closing the browser.
    window.Launch = home => {
      var ui = new Thread(() => Application.Run(new Workbench()));
      ui.SetApartmentState(ApartmentState.STA);
      ui.Start();
      return () => ui.Join(20000);
    };
    await window.InitializeAsync();
    await window.Page.WaitForFunctionAsync("() => !document.getElementById('installClientUpdate').hidden");
    // An empty reply means the transfer was accepted, and this staged upload is the busy operation
    // the update click must wait for.
    Assert.Equal("", await window.Ask(new { op = "cdrStart", token = Guid.NewGuid().ToString() }, "cdrAck"));
    await window.Page.ClickAsync("#installClientUpdate");
    await window.Page.WaitForFunctionAsync("() => document.getElementById('installClientUpdate').textContent === '请等待当前操作完成，再点此更新'");
    await window.DisposeAsync();
    // These variables are process-wide, so they are cleared to keep later tests in the same
    // process from seeing the feed.
    Environment.SetEnvironmentVariable("WORKBENCH_UPDATE_FEED", null);
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
  }
}
