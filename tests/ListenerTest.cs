/*
 * Starts the built program as a child process in a fresh temp directory, then checks that its log
 * file and standard output both show a banner and then one line per UDP datagram sent to loopback
 * port 514. A background thread copies stdout into a shared buffer under a lock. Every check polls
 * through WaitFor, and the finally block stops the process before deleting the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public class ListenerTest
{
    // Polls until the text matches, within a bound, as the program writes on its own thread.
    static void WaitFor(Func<string> read, string pattern)
    {
        string text = "";
        // Checks every 100 ms for up to 30 seconds. An IOException, such as when the log does not
        // exist yet, just retries.
        for (var end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(100))
        {
            try { text = read(); } catch (IOException) { continue; }
            // Multiline lets ^ and $ anchor on any line of the text gathered so far.
            if (Regex.IsMatch(text, pattern, RegexOptions.Multiline)) return;
        }
        Assert.Fail("no match for " + pattern + " in:\n" + text);
    }

    [Fact]
    public void LogsBannerAndEachDatagramToFileAndConsole()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string log = Path.Combine(dir, "zallador.log");
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "zallador.dll"));
        using var program = Process.Start(start)!;
        var console = new StringBuilder();
        // Reads one char at a time until end of stream, so a line becomes visible before the next
        // one arrives.
        var reader = new Thread(() => { int c; while ((c = program.StandardOutput.Read()) >= 0) lock (console) console.Append((char)c); });
        reader.Start();
        Func<string> readLog = () =>
        {
            // ReadWrite sharing lets this open succeed while the program still has the log open
            // for writing.
            using var file = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(file).ReadToEnd();
        };
        Func<string> readConsole = () => { lock (console) return console.ToString(); };
        try
        {
            const string banner = "^zallador Copyright \\(c\\) 2016 - Fabrikam Services\r?\n=+\r?$";
            WaitFor(readLog, banner);
            WaitFor(readConsole, banner);
            using var sender = new UdpClient();
            foreach (string message in new[] { "<13>first message", "<14>second message" })
            {
                sender.Send(Encoding.ASCII.GetBytes(message), "127.0.0.1", 514);
                // Expects a date, four two-digit time fields, " :: " and then the datagram text
                // verbatim. The optional \r accepts CRLF line ends.
                string line = "^\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d:\\d\\d :: " + Regex.Escape(message) + "\r?$";
                WaitFor(readLog, line);
                WaitFor(readConsole, line);
            }
        }
        finally
        {
            // Waiting for exit releases the process's hold on the directory before it is deleted.
            program.Kill();
            program.WaitForExit();
            Directory.Delete(dir, true);
        }
    }
}
