/*
 * Exercises the program's startup path without a printer. AppPaths.Init creates the folders beside
 * the executable and brings over an older settings.json found under XDG_DATA_HOME.
 * Program.LoadOptions reads settings.json into PrintOptions, and FileLogger writes the log and
 * returns its tail. The worker runs as a separate process and is judged by its exit code and its
 * last log lines. The tests share the executable's folder and the process environment, so any test
 * that changes them restores them in a finally block.
 */
namespace BatchPrintCN.Tests;

/// <summary>Program folders, the log, settings.json, and the worker started as the program starts it.</summary>
public class ProgramTests
{
    [Fact]
    public void InitMakesFoldersAndMigratesOldSettingsOnce()
    {
        // The old settings sit in a BatchPrintCN folder under a fake XDG data root, so Init can
        // find this migration source only through the environment variable set below.
        string old = Path.Combine(Docs.Dir, "xdg", "BatchPrintCN");
        Directory.CreateDirectory(old);
        File.WriteAllText(Path.Combine(old, "settings.json"), "{\"PagesPerSheet\": 4}");
        string settings = Path.Combine(AppContext.BaseDirectory, "settings.json");
        // Deleting the portable settings.json first means the later read can only see values that
        // Init brought over.
        File.Delete(settings);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetDirectoryName(old));
        try
        {
            AppPaths.Init();
            foreach (var d in new[] { "logs", "tmp", "data", "printout" })
                Assert.True(Directory.Exists(Path.Combine(AppContext.BaseDirectory, d)));
            Assert.Equal("便携目录：" + AppContext.BaseDirectory, AppPaths.Describe());
            Assert.Equal(4, Program.LoadOptions(settings).PagesPerSheet);
            // After migration the old file is changed to an empty object and Init runs again;
            // PagesPerSheet must still be 4, so an existing settings.json is not replaced on a
            // second start.
            File.WriteAllText(Path.Combine(old, "settings.json"), "{}");
            AppPaths.Init();
            Assert.Equal(4, Program.LoadOptions(settings).PagesPerSheet);
        }
        finally
        {
            // Environment variables are process-wide, so this one is cleared to stop other tests
            // from migrating from this folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            File.Delete(settings);
        }
    }

    [Fact]
    public void LogShowsRecentLines()
    {
        AppPaths.Init();
        string line = "测试日志 " + Guid.NewGuid();
        FileLogger.Write(line);
        Assert.Contains(line, FileLogger.RecentLines());
        // With a limit of 2, the text starts with a notice line before the tail, and the line just
        // written must still appear because it was the latest write.
        string two = FileLogger.RecentLines(2);
        Assert.StartsWith("（仅显示最近 2 行，完整日志见文件）", two);
        Assert.Contains(line, two);
    }

    [Fact]
    public void SettingsReadFieldsAndEnumsByName()
    {
        AppPaths.Init();
        string path = Path.Combine(Docs.Dir, "settings.json");
        File.WriteAllText(path, "{\"Color\": \"BlackWhite\", \"PagesPerSheet\": 2, \"Paper\": \"A5\", \"PrintoutDirectory\": \"\"}");
        var opt = Program.LoadOptions(path);
        Assert.Equal((ColorMode.BlackWhite, 2, System.Drawing.Printing.PaperKind.A5), (opt.Color, opt.PagesPerSheet, opt.Paper));
        Assert.Equal((AppPaths.PrintoutDir, AppPaths.PrintoutDir), (opt.PrintoutDirectory, opt.ConvertOutputDirectory));
        Assert.Equal(1, Program.LoadOptions(Path.Combine(Docs.Dir, "none.json")).PagesPerSheet);
    }

    /// <summary>
    /// Runs the worker as its own process, then calls Init again here so FileLogger reads the same
    /// log, and returns the exit code with the last five log lines.
    /// </summary>
    private static (int Code, string Log) Worker(params string[] args)
    {
        int code = Docs.Run(Docs.Worker, args).Code;
        AppPaths.Init();
        return (code, FileLogger.RecentLines(5));
    }

    [Fact]
    public void WorkerConvertsDocxWithMiniPdf()
    {
        string pdf = Path.Combine(Docs.Dir, "worker.pdf");
        Assert.Equal(0, Worker("--in", Docs.Docx("worker.docx", Docs.P("转换")), "--out", pdf, "--engine", "minipdf").Code);
        Assert.Equal(1, Docs.Pages(pdf));
    }

    [Fact]
    public void WorkerRefusesMissingArgumentsAndSource()
    {
        // No arguments give exit code 2 and the expected log line; Worker runs twice, once for
        // each half of the tuple.
        Assert.Equal((2, true), (Worker().Code, Worker().Log.Contains("Worker 参数不足或源文件不存在。")));
        // A source path that does not exist also yields 2, even with an output path given.
        Assert.Equal(2, Worker("--in", Path.Combine(Docs.Dir, "nothing.docx"), "--out", Path.Combine(Docs.Dir, "nothing.pdf")).Code);
    }

    [Fact]
    public void WorkerComEngineFindsNoOfficeAndOldFormatsFallBackToCom()
    {
        string docx = Docs.Docx("com.docx", Docs.P("x"));
        // With the com engine on a machine without WPS or Word, the conversion ends with code 1
        // and the log names both programs.
        var com = Worker("--in", docx, "--out", docx + ".pdf", "--engine", "com");
        Assert.Equal(1, com.Code);
        Assert.Contains("未检测到 WPS 文字或 Microsoft Word", com.Log);
        string doc = Path.Combine(Docs.Dir, "old.doc");
        // The .doc holds only the eight header bytes that the classifier test accepts for a.doc.
        File.WriteAllBytes(doc, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
        // Even when minipdf is requested, the old .doc is routed to COM, which the log records as
        // the fallback engine, and with no Office found the exit code is 1.
        var fallback = Worker("--in", doc, "--out", doc + ".pdf", "--engine", "minipdf");
        Assert.Equal(1, fallback.Code);
        Assert.Contains("引擎：COM(回退)", fallback.Log);
    }
}
