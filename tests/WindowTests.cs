using System.IO;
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
  public async Task PickedDesignShowsEveryPage() {
    await (await window.Page.QuerySelectorAsync("#pick")).UploadFileAsync(Scratch.Sample("two-pages.cdr"));
    await window.Status("two-pages.cdr：共 2 页");
    Assert.Equal(2, await window.Page.EvaluateExpressionAsync<int>("document.querySelectorAll('#pages figure').length"));
  }
}
