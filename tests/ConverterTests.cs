/*
 * Runs the workbench's --convert mode on sample designs in a Scratch home and checks the exit
 * code, one numbered SVG per page, and the message written to error.txt when the reader refuses a
 * file or is not linked in.
 */
using System.IO;
using Xunit;

public class ConverterTests {
  [Fact]
  public void ConvertWritesOneSvgPerPage() {
    using (var run = new Scratch(true)) {
      Assert.Equal(0, run.Convert("two-pages.cdr"));
      Assert.Contains("#ff0000", File.ReadAllText(Path.Combine(run.Work, "00001.svg")));
      Assert.Contains("#0000ff", File.ReadAllText(Path.Combine(run.Work, "00002.svg")));
      Assert.False(File.Exists(Path.Combine(run.Work, "00003.svg")));
    }
  }

  [Fact]
  public void ConvertReportsReaderFailures() {
    using (var refused = new Scratch(true)) {
      Assert.Equal(1, refused.Convert("empty.cdr"));
      Assert.Equal("读取器未能打开这份 CDR。", File.ReadAllText(Path.Combine(refused.Work, "error.txt")));
    }
    // Scratch(false) leaves the reader unlinked, so the same design that converts above now fails
    // with the missing-CorelDRAW message.
    using (var missing = new Scratch(false)) {
      Assert.Equal(1, missing.Convert("two-pages.cdr"));
      Assert.Equal("这台电脑没有检测到可用的 CorelDRAW。", File.ReadAllText(Path.Combine(missing.Work, "error.txt")));
    }
  }
}
