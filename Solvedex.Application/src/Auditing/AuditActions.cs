/*
 * Defines the fixed set of audit action codes as string constants and pairs each with a display
 * group and description in All, which the settings table lists. LabelFor and AuditEntryDto's group
 * lookup search All by code to turn a stored code back into readable text. The nineteen constants
 * each appear exactly once in All, so every code declared here resolves to a label.
 */
namespace Solvedex.Application.Auditing;

/// <summary>
/// Catálogo de las acciones que marca la auditoría. El valor todavía se guarda como texto
/// (las entradas ya escritas dependen de él), pero los nombres se usan en un único sitio.
/// </summary>
public static class AuditActions
{
    /// <summary>
    /// The string value, not the constant name, is what gets stored. AsientoEnviar, for example,
    /// stores "Integracion.EnviarFenrino". If a value changes, older entries no longer match
    /// anything in All and show their raw code.
    /// </summary>
    public const string SesionIngreso = "Sesion.Ingreso";
    public const string BancosImportar = "Bancos.Importar";
    public const string BancosEliminar = "Bancos.Eliminar";
    public const string BancosVincular = "Bancos.Vincular";
    public const string BancosDesvincular = "Bancos.Desvincular";
    public const string BancosGastoDirecto = "Bancos.GastoDirecto";
    public const string BancosNoIdentificado = "Bancos.NoIdentificado";
    public const string AsientoPreparar = "Integracion.PrepararAsiento";
    public const string AsientoEnviar = "Integracion.EnviarFenrino";
    public const string AsientoCancelar = "Integracion.CancelarEnvio";
    public const string ColaRevertir = "Integracion.RevertirCola";
    public const string CuentasImportar = "Cuentas.Importar";
    public const string CuentasEliminarTodo = "Cuentas.EliminarTodo";
    public const string ConfigApariencia = "Configuracion.Apariencia";
    public const string ConfigTipoCambio = "Configuracion.TipoCambio";
    public const string ConfigLicencia = "Configuracion.Licencia";
    public const string ConfigAuditoria = "Configuracion.Auditoria";
    public const string UsuariosPermisos = "Usuarios.Permisos";

    /// <summary>
    /// A new action needs both a constant and an entry in All. Without the entry, LabelFor returns
    /// the raw code and AuditEntryDto.ActionGroup returns an empty string.
    /// </summary>
    public const string ConfigBaseEmpresa = "Configuracion.BaseEmpresa";

    /// <summary>Todas las acciones, para la tabla de configuración.</summary>
    public static readonly IReadOnlyList<AuditActionDefinition> All =
    [
        new(SesionIngreso, "Sesión", "Ingreso a la empresa"),
        new(BancosImportar, "Bancos", "Importar estado de cuenta"),
        new(BancosEliminar, "Bancos", "Eliminar movimientos"),
        new(BancosVincular, "Bancos", "Vincular movimiento con CxC/CxP"),
        new(BancosDesvincular, "Bancos", "Quitar un vínculo"),
        new(BancosGastoDirecto, "Bancos", "Gasto directo / regla"),
        new(BancosNoIdentificado, "Bancos", "Movimiento no identificado"),
        new(AsientoPreparar, "Integración", "Preparar asiento (Cola de Integración)"),
        new(AsientoEnviar, "Integración", "Enviar asiento a FENRINO"),
        new(AsientoCancelar, "Integración", "Cancelar asiento de la Cola"),
        new(ColaRevertir, "Integración", "Revertir movimientos desde la Cola (quitar regla / vínculos)"),
        new(CuentasImportar, "CxC / CxP", "Importar documentos pendientes"),
        new(CuentasEliminarTodo, "CxC / CxP", "Eliminar todos los documentos"),
        new(ConfigApariencia, "Configuración", "Cambiar Apariencia"),
        new(ConfigTipoCambio, "Configuración", "Cambiar «Tipo de cambio» de la empresa"),
        new(ConfigLicencia, "Configuración", "Cambiar la licencia"),
        new(ConfigAuditoria, "Configuración", "Cambiar las acciones auditables"),
        new(UsuariosPermisos, "Usuarios", "Cambiar permisos de un rol"),
        new(ConfigBaseEmpresa, "Configuración", "Cambiar la ubicación de la base de una empresa"),
    ];

    /// <summary>
    /// Scans All in order with case-sensitive ordinal equality and takes the first match. An
    /// unknown code such as "sesion.ingreso" or "Otro.X" comes back unchanged as its own label
    /// instead of null.
    /// </summary>
    public static string LabelFor(string code)
        => All.FirstOrDefault(a => a.Code == code)?.Description ?? code;
}

/// <param name="Code">Lo que se guarda en la bitácora (no cambiarlo o se pierde el histórico).</param>
/// <param name="Group">Para agrupar en la tabla.</param>
public sealed record AuditActionDefinition(string Code, string Group, string Description);
