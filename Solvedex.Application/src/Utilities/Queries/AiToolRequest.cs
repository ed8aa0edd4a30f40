using System.Text.Json.Nodes;

namespace Solvedex.Application.Utilities.Queries;

/// <summary>
/// Una consulta a la IA con resultado estructurado: el modelo <b>no</b> escribe SQL libre, sino que
/// llama una herramienta con un esquema de argumentos definido por Solvedex.
/// </summary>
public sealed record AiToolRequest(
    string SystemText,
    string UserText,
    string ToolName,
    string ToolDescription,
    JsonObject InputSchema,
    int MaxTokens = 2048);
