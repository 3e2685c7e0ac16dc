/*
 * Checks the release feed in the background for a newer client version, downloads it, then reveals
 * an install button in the hosted page, once right away and again after every navigation. When the
 * page posts the apply message, the host's busy callback is asked first and then the page itself
 * whether a restart is allowed. Only when both agree is the downloaded release applied and the
 * client restarted; otherwise the button text changes to ask the user to wait.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velopack;

internal static class ClientUpdates {
    internal static async void Start(Form host, WebView2 web, Func<bool> nativeBusy) {
        try {
            if(string.IsNullOrEmpty(ClientRelease.Feed)) return;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var manager = new UpdateManager(ClientRelease.Feed);
            if(!manager.IsInstalled) return;
            // A release that was downloaded earlier but not yet applied is reused, which skips the
            // check and the download.
            var release = manager.UpdatePendingRestart;
            if(release == null) {
                var update = await manager.CheckForUpdatesAsync();
                if(update == null) return;
                await manager.DownloadUpdatesAsync(update);
                release = update.TargetFullRelease;
            }
            if(host.IsDisposed) return;
            var core = web.CoreWebView2;
            // Each completed navigation reveals the button again in the newly loaded document.
            core.NavigationCompleted += async (sender, args) => {
                try { if(!host.IsDisposed) await core.ExecuteScriptAsync("document.getElementById('installClientUpdate')?.removeAttribute('hidden')"); }
                catch(InvalidOperationException) {}
            };
            bool applying = false;
            core.WebMessageReceived += async (sender, args) => {
                // Only the exact apply message from the expected page origin is accepted, and it
                // is ignored while an earlier request is still being handled.
                if(applying || !args.Source.StartsWith("https://apparel-demo.example/", StringComparison.Ordinal)
                   || args.WebMessageAsJson != "\"apply-client-update\"") return;
                applying = true; bool owned = false;
                try {
                    if(nativeBusy() || !await ReadyToRestart(web)) { owned = await core.ExecuteScriptAsync("document.getElementById('installClientUpdate').textContent='请等待当前操作完成，再点此更新'") == "true"; return; }
                    manager.ApplyUpdatesAndRestart(release);
                } catch(Exception e) { MessageBox.Show(host, "本次更新未完成，可继续使用当前版本。\n" + e.Message, "初样"); }
                finally { if(!owned) applying = false; }
            };
            await core.ExecuteScriptAsync("document.getElementById('installClientUpdate')?.removeAttribute('hidden')");
        } catch(Exception) {}
    }
    /// <summary>
    /// Starts the page-side check, then polls its result every 100 ms, up to 30 times (about three
    /// seconds); getting no answer counts as not ready.
    /// </summary>
    private static async Task<bool> ReadyToRestart(WebView2 web) {
        // Without a trial session the page is ready once the document has fully loaded; otherwise
        // the page's prepare function decides, and a rejection or a missing function means not
        // ready.
        await web.CoreWebView2.ExecuteScriptAsync("window.updateReady=null;if(!window.trialSession)window.updateReady=document.readyState==='complete';else if(typeof prepareWorkbenchUpdate==='function')prepareWorkbenchUpdate().then(v=>window.updateReady=v,()=>window.updateReady=false);else window.updateReady=false;");
        for(int i=0;i<30;i++){
            string ready=await web.CoreWebView2.ExecuteScriptAsync("window.updateReady");
            // ExecuteScriptAsync returns JSON, so null or undefined keep the loop waiting.
            if(ready=="true"||ready=="false") return ready=="true";
            await Task.Delay(100);
        }
        return false;
    }
}
internal static class ClientRelease { internal static readonly string Feed = Environment.GetEnvironmentVariable("WORKBENCH_UPDATE_FEED") ?? "https://workbench-updates.example/releases/windows/"; }
