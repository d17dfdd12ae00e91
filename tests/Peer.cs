/*
 * Starts Example.dll under dotnet as a separate host or joining game, using a fresh temp folder
 * unless one is given. Its stdout and stderr go into one buffer under a lock, because the two
 * event handlers run on other threads. Do writes action lines to its stdin. Dispose closes stdin
 * and kills the process if it hasn't exited within 5 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace RunSaves.Tests;

/// <summary>The other computer of a session: an example process, fed actions and read from its output.</summary>
internal sealed class Peer : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new();

    public Peer(string mode, int port, string name, string dir = null)
    {
        // Eight hex digits of a new GUID keep each peer's folder apart.
        dir ??= Path.Combine(Path.GetTempPath(), "RunSaves-peer-" + Guid.NewGuid().ToString("N")[..8]);
        var start = new ProcessStartInfo("dotnet", $"Example.dll {mode} --port {port} --name {name} --dir \"{dir}\"")
        {
            WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        process = Process.Start(start);
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public void Do(params string[] lines)
    {
        foreach (var line in lines) process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    public void Dispose()
    {
        try
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(5000)) process.Kill();
        }
        catch (Exception) { }
    }
}
