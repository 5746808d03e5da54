// Stand-in for Dalamud: the host's own log, which writes each line with its level to the console.
using System;

namespace Dalamud.Plugin.Services;

/// <summary>
/// Log del host que escribe cada línea con su nivel en la consola.
/// </summary>
public class ConsolePluginLog : IPluginLog
{
    public void Debug(string message) => Write("DBG", message);
    public void Information(string message) => Write("INF", message);
    public void Warning(string message) => Write("WRN", message);
    public void Warning(Exception exception, string message) => Write("WRN", $"{message}: {exception.Message}");
    public void Error(string message) => Write("ERR", message);
    public void Error(Exception exception, string message) => Write("ERR", $"{message}: {exception.Message}");

    private static void Write(string level, string message) => Console.WriteLine($"[{level}] {message}");
}
