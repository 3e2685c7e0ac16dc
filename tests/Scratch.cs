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
    string readers = Path.Combine(Data, "MenswearDesignTrial", "Reader");
    Directory.CreateDirectory(readers);
    if (reader) Process.Start("ln", "-s /usr/bin/cdr2xhtml " + Path.Combine(readers, "cdr2xhtml.exe")).WaitForExit();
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
