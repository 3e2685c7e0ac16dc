using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// A temporary home for one Workbench.exe run: its own XDG_DATA_HOME (profile, and the reader
/// linked in where wanted), TMPDIR and work folder.
/// </summary>
public sealed class Scratch : IDisposable {
  public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Workbench.exe");
  public readonly string Root = Path.Combine(Path.GetTempPath(), "wb-" + Guid.NewGuid().ToString("N"));
  public string Data => Path.Combine(Root, "data");
  public string Temp => Path.Combine(Root, "tmp");
  public string Work => Path.Combine(Root, "work");

  public Scratch(bool reader) {
    Directory.CreateDirectory(Temp);
    Directory.CreateDirectory(Work);
    Directory.CreateDirectory(Path.GetDirectoryName(Reader));
    if (reader) LinkReader();
  }

  public string Reader => Path.Combine(Data, "MenswearDesignTrial", "Reader", "cdr2xhtml.exe");

  /// <summary>Links Debian's cdr2xhtml in as the reader, as the install step does.</summary>
  public void LinkReader() {
    Process.Start("ln", "-s /usr/bin/cdr2xhtml " + Reader).WaitForExit();
  }

  public static string Sample(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);

  public Process Start(string arguments) {
    var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + arguments) { UseShellExecute = false };
    start.EnvironmentVariables["XDG_DATA_HOME"] = Data;
    start.EnvironmentVariables["TMPDIR"] = Temp;
    return Process.Start(start);
  }

  public int Convert(string sample) {
    File.Copy(Sample(sample), Path.Combine(Work, "source.cdr"));
    using (Process run = Start("--convert \"" + Work + "\"")) {
      run.WaitForExit();
      return run.ExitCode;
    }
  }

  public void Dispose() {
    try { Directory.Delete(Root, true); } catch (IOException) { }
  }
}
