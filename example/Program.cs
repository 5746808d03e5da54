// Hace la parte de Dalamud y nada más: crea el log del host, carga el plugin y lo descarga.
using System;
using Dalamud.Plugin.Services;
using DraraVik;

var plugin = new Plugin(new ConsolePluginLog());

Console.WriteLine("Pulsa Enter para descargar el plugin...");
Console.ReadLine();

plugin.Dispose();
