/*
 * Runs either as the desktop workbench or, when started with "--convert" and a work folder, as a
 * windowless converter that writes page files into that folder. Conversion first drives a drawing
 * application through COM. When that application's ProgID is not registered, it runs a reader
 * executable and splits the reader's XHTML output into SVG pages. Pages are named by five-digit
 * numbers starting at 00001. Any failure is written to error.txt with exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using Velopack;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // This check runs before Velopack starts, so a convert run never applies updates or opens
        // the window.
        if (args.Length == 2 && args[0] == "--convert")
        {
            return ExportWithCorel(args[1]);
        }
        VelopackApp.Build().SetAutoApplyOnStartup(true).Run();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Workbench());
        return 0;
    }

    /// <summary>
    /// The work folder must already contain source.cdr. Exceptions from the reader fallback also
    /// reach the catch below, so both paths report errors the same way.
    /// </summary>
    private static int ExportWithCorel(string work)
    {
        dynamic app = null;
        dynamic document = null;
        try
        {
            // This is null when the ProgID is not registered, or under Mono, which has no COM;
            // that is the only case that selects the reader.
            Type type = Type.GetType("Mono.Runtime") == null ? Type.GetTypeFromProgID("CorelDRAW.Application") : null;
            if (type == null)
            {
                ExportWithInstalledReader(work);
                return 0;
            }
            app = Activator.CreateInstance(type);
            document = app.OpenDocument(Path.Combine(work, "source.cdr"));
            int pageCount = (int)document.Pages.Count;
            if (pageCount < 1)
            {
                throw new IOException("文件中没有可导出的页面。");
            }
            // The COM page collection is 1-based, so page 3 becomes 00003.svg and then 00003.png.
            for (var page = 1; page <= pageCount; page++)
            {
                document.Pages[page].Activate();
                var output = Path.Combine(work, page.ToString("D5") + ".svg");
                document.Export(output, 1345, 1);
                // A missing or zero-length file counts as a failure and aborts the whole run,
                // leaving any earlier pages on disk.
                if (!File.Exists(output) || new FileInfo(output).Length == 0)
                {
                    throw new IOException("页面导出失败。");
                }
                var width = (double)document.ActivePage.SizeWidth;
                var height = (double)document.ActivePage.SizeHeight;
                // The longest side is scaled to 3000 pixels. For example, a 210 by 297 page gives
                // a scale of about 10.1, which produces a 2121 by 3000 PNG.
                var scale = 3000 / Math.Max(width, height);
                var bitmapOutput = Path.ChangeExtension(output, ".png");
                var filter = document.ExportBitmap(bitmapOutput, 802, 1, Type.Missing, Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
                try
                {
                    // Finish is what completes the bitmap export. The filter is released even if
                    // Finish throws.
                    filter.Finish();
                }
                finally
                {
                    if (Marshal.IsComObject(filter)) Marshal.ReleaseComObject(filter);
                }
                if (!File.Exists(bitmapOutput) || new FileInfo(bitmapOutput).Length == 0)
                {
                    throw new IOException("CorelDRAW 未能导出审稿图页。");
                }
            }
            return 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(work, "error.txt"), ex.Message);
            return 1;
        }
        finally
        {
            if (document != null)
            {
                // A COM error from Close is swallowed so that the document and application are
                // still released.
                try { document.Close(); } catch (COMException) { }
            }
            if (document != null && Marshal.IsComObject(document))
            {
                Marshal.ReleaseComObject(document);
            }
            if (app != null && Marshal.IsComObject(app))
            {
                Marshal.ReleaseComObject(app);
            }
        }
    }

    private static void ExportWithInstalledReader(string work)
    {
        var reader = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MenswearDesignTrial", "Reader", "cdr2xhtml.exe");
        if (!File.Exists(reader))
        {
            throw new InvalidOperationException("这台电脑没有检测到可用的 CorelDRAW。");
        }
        var document = Path.Combine(work, "pages.xhtml");
        var psi = new ProcessStartInfo(reader, "source.cdr")
        {
            WorkingDirectory = work,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        };
        using (var process = Process.Start(psi))
        using (var output = File.Create(document))
        {
            // Standard output is copied while the code waits, so the reader cannot stall on a full
            // pipe before the 60-second limit.
            var copying = process.StandardOutput.BaseStream.CopyToAsync(output);
            if (!process.WaitForExit(60000))
            {
                process.Kill();
                // The code waits after Kill so the process has ended before the output file is
                // disposed.
                process.WaitForExit();
                throw new TimeoutException("读取设计稿超时。");
            }
            // The copy is finished before the exit code is checked and pages.xhtml is parsed.
            copying.GetAwaiter().GetResult();
            if (process.ExitCode != 0)
            {
                throw new IOException("读取器未能打开这份 CDR。");
            }
        }
        // DTDs are ignored and no resolver is set, so external entities in the reader output are
        // never loaded.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null
        };
        using (var xml = XmlReader.Create(document, settings))
        {
            var page = 0;
            while (!xml.EOF)
            {
                if (xml.NodeType == XmlNodeType.Element
                    && xml.LocalName == "svg"
                    && xml.NamespaceURI == "http://www.w3.org/2000/svg")
                {
                    // Each SVG-namespace svg element becomes the next numbered page. An svg
                    // element nested inside another is written with its parent, not as a separate
                    // page.
                    var output = Path.Combine(work, (++page).ToString("D5") + ".svg");
                    using (var writer = XmlWriter.Create(output))
                    {
                        writer.WriteNode(xml, true);
                    }
                    // WriteNode already moves the reader past the element, so calling Read here
                    // would skip the next node.
                    continue;
                }
                xml.Read();
            }
            if (page == 0)
            {
                throw new IOException("没有读到设计图页。");
            }
        }
    }
}
