namespace DraraVik;

/// <summary>
/// Configuración del plugin; todavía no guarda ningún ajuste
/// </summary>
public class Configuration
{
}
