// Stand-in for Dalamud: the interface the host loads a plugin through.
using System;

namespace Dalamud.Plugin;

/// <summary>
/// Un plugin que el host carga y descarga con Dispose.
/// </summary>
public interface IDalamudPlugin : IDisposable
{
}
