// Stand-in for Dalamud: the plugin log, with just the overloads the plugin calls.
using System;

namespace Dalamud.Plugin.Services;

/// <summary>
/// Log del plugin en el host.
/// </summary>
public interface IPluginLog
{
    void Debug(string message);
    void Information(string message);
    void Warning(string message);
    void Warning(Exception exception, string message);
    void Error(string message);
    void Error(Exception exception, string message);
}
