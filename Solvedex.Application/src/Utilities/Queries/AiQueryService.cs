namespace Solvedex.Application.Utilities.Queries
{
    /// <summary>
    /// Respuesta de una consulta de IA.
    /// </summary>
    public sealed class AiQueryAnswer
    {
        /// <summary>
        /// When this is false, Definition and FileUse may be null, and Explanation carries the
        /// reason.
        /// </summary>
        public bool CanAnswer { get; init; }

        public QueryDefinition? Definition { get; init; }

        public AiFileUse? FileUse { get; init; }

        public string Explanation { get; init; } = string.Empty;
    }

    /// <summary>Excepción de una consulta de IA.</summary>
    public sealed class AiQueryException : Exception
    {
        /// <summary>
        /// The inner exception is optional, so a failure can be reported without an underlying
        /// cause.
        /// </summary>
        public AiQueryException(string message, Exception? inner = null) : base(message, inner)
        {
        }
    }
}
