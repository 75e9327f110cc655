using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

static class Programs
{
    // Starts a built program as its users do, from the folder the project references copy it to.
    public static (int Code, string Output) Run(string program, params string[] args)
    {
        // Each argument goes through ArgumentList, so it reaches the program as one argument
        // without any quoting.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        // All output is read before WaitForExit, so a child that fills the redirected pipe cannot
        // block while the test waits for it to exit.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}

public class DownloadUrlTests : IDisposable
{
    /// <summary>
    /// The server writes these bytes for /file, and the download tests compare them byte for byte
    /// with the file the program saved.
    /// </summary>
    static readonly byte[] Served = { 1, 2, 3, 0, 200, 42 };
    readonly HttpListener m_Listener = new HttpListener();
    readonly string m_Url;
    readonly string m_Dest = Path.GetTempFileName();

    public DownloadUrlTests()
    {
        // Binding port 0 lets the system pick a free loopback port, which is released again so the
        // HttpListener can listen on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        m_Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        m_Listener.Prefixes.Add(m_Url);
        m_Listener.Start();
        // The serving loop is not awaited; once Dispose closes the listener, the pending
        // GetContextAsync fails and the loop ends.
        Task.Run(Serve);
    }

    async Task Serve()
    {
        while (true)
        {
            var context = await m_Listener.GetContextAsync();
            // Any other path gets a 404, which the error test uses through "/missing".
            if (context.Request.Url.AbsolutePath == "/file")
                await context.Response.OutputStream.WriteAsync(Served);
            else
                context.Response.StatusCode = 404;
            // Closing the response sends it to the client, including a status code set with no
            // body.
            context.Response.Close();
        }
    }

    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so every test gets its
    /// own listener and temporary file.
    /// </summary>
    public void Dispose()
    {
        m_Listener.Close();
        File.Delete(m_Dest);
    }

    [Fact]
    public void BlockingDownloadWritesServedBytesSilently()
    {
        Assert.Equal((0, ""), Programs.Run("DownloadUrl", m_Url + "file", m_Dest));
        Assert.Equal(Served, File.ReadAllBytes(m_Dest));
    }

    [Fact]
    public void TimedDownloadWritesServedBytesWithinLimit()
    {
        Assert.Equal((0, ""), Programs.Run("DownloadUrl", m_Url + "file", m_Dest, "20000"));
        Assert.Equal(Served, File.ReadAllBytes(m_Dest));
    }

    [Fact]
    public void ErrorsArePrinted()
    {
        Assert.Equal("Arguments missing", Programs.Run("DownloadUrl", m_Url + "file").Output.Trim());
        // The expected text comes from the same failing conversion in this process, so the check
        // holds under any culture.
        string formatError = Assert.Throws<FormatException>(() => Convert.ToInt32("soon")).Message;
        Assert.Equal(formatError, Programs.Run("DownloadUrl", m_Url + "file", m_Dest, "soon").Output.Trim());
        Assert.Contains("(404)", Programs.Run("DownloadUrl", m_Url + "missing", m_Dest).Output);
        Assert.Contains("(404)", Programs.Run("DownloadUrl", m_Url + "missing", m_Dest, "20000").Output);
    }
}

public class ServerConfigModifierTests
{
    [Fact]
    public void SetsEntryOrAnswersWithExitCode()
    {
        string file = Path.GetTempFileName();
        string[] config = { "<configuration>", "  <appSettings>", "    <add key=\"DbHost\" value=\"old\"/>",
            "    <add key=\"Port\" value=\"1\"/>", "  </appSettings>", "</configuration>" };
        File.WriteAllLines(file, config);

        // The stored key is "Port", but "port" is accepted; the rewritten line keeps the given
        // casing and loses its indentation.
        Assert.Equal(0, Programs.Run("ServerConfigModifier", file, "port", "8080").Code);
        config[3] = "<add key=\"port\" value=\"8080\"/>";
        Assert.Equal(config, File.ReadAllLines(file));

        // Exit codes 1, 2 and 3 cover a missing value, a missing file and an unknown key; the last
        // leaves the file unchanged.
        Assert.Equal(1, Programs.Run("ServerConfigModifier", file, "port").Code);
        Assert.Equal(2, Programs.Run("ServerConfigModifier", file + ".missing", "port", "1").Code);
        byte[] before = File.ReadAllBytes(file);
        Assert.Equal(3, Programs.Run("ServerConfigModifier", file, "Timeout", "5").Code);
        Assert.Equal(before, File.ReadAllBytes(file));
        File.Delete(file);
    }
}
