namespace Solvedex.Persistence;

/// <summary>
/// Deteccion del motor de base de datos Microsoft Access (el driver
/// 'Microsoft.ACE.OLEDB.12.0') que usa Solvedex para leer archivos .accdb/.mdb.
///
/// Un proceso .NET de 32 bits ('x86') necesita el motor de 32 bits; uno de
/// 64 bits ('x64') necesita el de 64 bits.
///
/// 'IsAvailable()' es una verificacion *preventiva*: avisa de que falta el
/// motor ANTES de que una pantalla intente abrir un archivo Access. No instala
/// nada, solo diagnostica.
/// </summary>
public static class AccessEngineCheck
{
    // 'Microsoft.ACE.OLEDB.12.0' es el ProgID que se verifica y el que usan las
    // cadenas de conexion Access de Solvedex.
    private static readonly string[] ProgIds = { "Microsoft.ACE.OLEDB.12.0", "Microsoft.ACE.OLEDB.16.0" };

    /// <summary>
    /// Bits con los que corre este proceso .NET (32 o 64). Es el dato que decide
    /// con *que* motor tiene que coincidir el ACE.
    /// </summary>
    public static int ProcessBits => Environment.Is64BitProcess ? 64 : 32;

    /// <summary>
    /// True si el ProgID 'Microsoft.ACE.OLEDB.12.0' esta registrado en este equipo
    /// y Solvedex puede intentar abrir archivos .accdb/.mdb. No inspecciona el
    /// bitness. Ante cualquier error devuelve false.
    /// </summary>
    public static bool IsAvailable()
    {
        try
        {
            // Only the 12.0 ProgID is looked up; with throwOnError false an unregistered ProgID
            // yields null instead of throwing.
            return Type.GetTypeFromProgID(ProgIds[0], throwOnError: false) is not null;
        }
        catch
        {
            // Any exception counts as a missing engine, so callers never see a throw from this
            // check.
            return false;
        }
    }

    /// <summary>
    /// Mensaje de usuario para cuando no hay motor disponible, segun los bits
    /// del proceso.
    /// </summary>
    public static string MissingEngineMessage()
    {
        var bits = ProcessBits;
        // The installer advice follows the process bits. A 32-bit process is told to install the
        // x86 engine, or to use the x64 Solvedex installer when Office is 64-bit, and the reverse
        // for 64 bits.
        return
            $"Esta copia de Solvedex es de {bits} bits y no encuentra el «Microsoft Access Database Engine» " +
            $"de {bits} bits (proveedor Microsoft.ACE.OLEDB.12.0). Instálalo (Microsoft Access Database Engine 2016 " +
            $"Redistributable, versión {(bits == 32 ? "x86" : "x64")}) y vuelve a intentar. " +
            (bits == 32
                ? "Si tu PC tiene Office de 64 bits instalado, no se puede instalar el motor de 32 bits: usa el instalador x64 de Solvedex."
                : "Si tu PC tiene Office de 32 bits instalado, no se puede instalar el motor de 64 bits: usa el instalador x86 de Solvedex.");
    }
}
