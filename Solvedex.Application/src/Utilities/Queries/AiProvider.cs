namespace Solvedex.Application.Utilities.Queries;

/// <summary>Proveedor de IA de la consulta asistida.</summary>
public enum AiProvider
{
    Anthropic,
    OpenAi,
    OpenAiCompatible,

    // Grafía de AiQuerySettings para los mismos proveedores.
    OpenAI = OpenAi,
    OpenAICompatible = OpenAiCompatible,
}
