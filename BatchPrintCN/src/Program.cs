/*
 * Runs a command-line batch print: it sets up the app paths and engine detection, reads flags and
 * file names from the arguments, turns each file into a print job, and hands all the jobs to one
 * BatchPrinter. The printer's options come from the settings file. Its log lines go both to the
 * console and to the file log. Encrypted PDFs get their password from a console prompt. Ctrl+C
 * stops the run only after the current file, instead of ending the process.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BatchPrintCN;

internal static class Program
{
    private static int Main(string[] args)
    {
        AppPaths.Init();
        EngineDetector.Detect();
        Console.WriteLine(AppPaths.Describe());
        Console.WriteLine(EngineDetector.Describe());
        // Unset flags keep these defaults; every other argument is a file to print.
        string printer = "", engine = "com";
        string? range = null;
        int copies = 1;
        var files = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            // A flag given as the last argument with no value fails its check and falls through to
            // the file list, so a trailing "--printer" is added as a file name.
            if (args[i] == "--printer" && i + 1 < args.Length) printer = args[++i];
            else if (args[i] == "--engine" && i + 1 < args.Length) engine = args[++i];
            else if (args[i] == "--copies" && i + 1 < args.Length) copies = int.TryParse(args[++i], out int n) ? n : copies;
            else if (args[i] == "--range" && i + 1 < args.Length) range = args[++i];
            else files.Add(args[i]);
        }

        var jobs = new List<PrintJob>();
        foreach (var f in files)
        {
            var job = FileClassifier.CreateJob(f);
            if (job == null) { Console.WriteLine($"不支持或无法识别的文件，已跳过：{f}"); continue; }
            // The same copy count and page range are applied to every job.
            job.Copies = copies;
            job.RangeText = range;
            jobs.Add(job);
        }
        // Exit code 2 means nothing printable was given; 1 means at least one file failed.
        if (jobs.Count == 0)
        {
            Console.WriteLine("没有可打印的文件。用法：BatchPrintCN [--printer 名称] [--engine com|minipdf|auto] [--copies 份数] [--range 页码] 文件...");
            return 2;
        }

        // Each log line is echoed to the console and written by FileLogger. The second callback
        // does nothing. AskPassword is the prompt used for encrypted PDFs.
        var printerRun = new BatchPrinter(printer, LoadOptions(AppPaths.SettingsPath), line =>
        {
            Console.WriteLine(line);
            FileLogger.Write(line);
        }, _ => { }, AskPassword) { ConverterEngine = engine };
        Console.CancelKeyPress += (s, e) =>
        {
            // Setting e.Cancel stops Ctrl+C from ending the process, and the CancelRequested flag
            // takes over.
            e.Cancel = true;
            printerRun.CancelRequested = true;
            Console.WriteLine("已请求停止，当前文件打印完即停。");
        };
        var r = printerRun.Run(jobs);
        Console.WriteLine($"打印结束：成功 {r.Ok} 个，失败 {r.Fail} 个" + (r.Remaining.Count > 0 ? $"，未发送 {r.Remaining.Count} 个" : "") + "。");
        // Only failures change the exit code, so a run stopped with unsent jobs but no failures
        // still returns 0.
        return r.Fail == 0 ? 0 : 1;
    }

    /// <summary>settings.json: PrintOptions' fields by name, enums by name; defaults when it is missing or unreadable.</summary>
    internal static PrintOptions LoadOptions(string path)
    {
        var opt = new PrintOptions();
        try
        {
            // If the JSON is the literal null, the defaults are kept. Any read or parse exception
            // also keeps them.
            if (File.Exists(path))
                opt = JsonSerializer.Deserialize<PrintOptions>(File.ReadAllText(path), new JsonSerializerOptions
                {
                    IncludeFields = true, Converters = { new JsonStringEnumConverter() },
                }) ?? opt;
        }
        catch (Exception ex) { Console.WriteLine($"读取设置失败，使用默认设置：{ex.Message}"); }
        // This runs after loading even when the file is missing, so blank output folders always
        // fall back to PrintoutDir.
        if (string.IsNullOrWhiteSpace(opt.PrintoutDirectory)) opt.PrintoutDirectory = AppPaths.PrintoutDir;
        if (string.IsNullOrWhiteSpace(opt.ConvertOutputDirectory)) opt.ConvertOutputDirectory = AppPaths.PrintoutDir;
        return opt;
    }

    private static string AskPassword(string file)
    {
        Console.Write($"PDF 已加密，请输入密码（{Path.GetFileName(file)}，直接回车取消）：");
        // At end of input ReadLine gives null, which becomes "", the same as pressing Enter.
        return Console.ReadLine() ?? "";
    }
}
