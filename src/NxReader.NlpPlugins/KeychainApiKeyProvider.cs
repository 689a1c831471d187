/*
 * Reads and writes an API key in the macOS keychain by running the system security command-line
 * tool as a child process. Each public call first checks availability, which itself launches the
 * tool, and then runs the real command. Any exception, non-zero exit or timeout becomes null or
 * false rather than an exception.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NxReader.NlpPlugins;

public static class KeychainApiKeyProvider
{
    private const string ServiceName = "NxReaderDemo";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    public static string? GetApiKey(string account = "openai-api-key")
    {
        if (!IsAvailable())
            return null;

        try
        {
            // With -w the tool prints only the stored secret, so the trimmed stdout is the key. An
            // empty result is treated as no key.
            var (exitCode, stdout, _) = RunSecurity("find-generic-password", "-s", ServiceName, "-a", account, "-w");
            if (exitCode != 0)
                return null;

            var value = stdout.Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }
        catch
        {
            return null;
        }
    }

    public static bool SetApiKey(string apiKey, string account = "openai-api-key")
    {
        if (!IsAvailable() || string.IsNullOrWhiteSpace(apiKey))
            return false;

        try
        {
            // -U updates an existing item with the same service and account instead of failing on
            // a duplicate.
            var (exitCode, _, _) = RunSecurity("add-generic-password", "-U", "-s", ServiceName, "-a", account, "-w", apiKey);
            return exitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsAvailable()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return false;

        try
        {
            // The exit code is ignored, so the tool counts as available whenever the process can
            // be started.
            RunSecurity("help");
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static (int exitCode, string stdout, string stderr) RunSecurity(params string[] arguments)
    {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = "/usr/bin/security",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
            process.StartInfo.ArgumentList.Add(argument);

        process.Start();
        // Both streams are read asynchronously before the wait begins, so a full output pipe
        // cannot stall the child while this thread waits for it to exit.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        // The 5-second timeout becomes 5000 ms. When it expires, the child is killed and -1 is
        // returned, which GetApiKey and SetApiKey treat as failure.
        if (!process.WaitForExit((int)Timeout.TotalMilliseconds))
        {
            try { process.Kill(); } catch { }
            return (-1, string.Empty, "Timeout");
        }

        return (process.ExitCode, stdout.GetAwaiter().GetResult(), stderr.GetAwaiter().GetResult());
    }
}
