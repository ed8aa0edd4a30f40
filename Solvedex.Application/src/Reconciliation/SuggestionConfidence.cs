namespace Solvedex.Application.Reconciliation;

/// <summary>Confianza de una sugerencia (ordenada: mayor es más segura).</summary>
public enum SuggestionConfidence
{
    None,
    Low,
    Medium,
    High,

    Media = Medium,
    Alta = High,
    /// <summary>Tan segura que se puede aplicar sola.</summary>
    Safe = High,
}
