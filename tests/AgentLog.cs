using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

// Reads the lines that the agent library stand-in writes to SOFTWARETELEMETRY_LOG:
// "<pid> <context in hex or -> <what>".
static class AgentLog
{
    public static List<string> Lines()
    {
        using (var stream = new FileStream(Environment.GetEnvironmentVariable("SOFTWARETELEMETRY_LOG"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(stream))
            return reader.ReadToEnd().Split('\n').ToList();
    }

    // This process's lines that contain every one of the given texts.
    public static List<string> Own(params string[] texts)
    {
        string pid = Process.GetCurrentProcess().Id + " ";
        return Lines().Where(l => l.StartsWith(pid) && texts.All(l.Contains)).ToList();
    }

    public static string Hex(byte[] bytes)
    {
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }
}
