namespace Solvedex.Domain.Exceptions;

/// <summary>Falla de infraestructura (base de datos, red) al leer o escribir datos externos.</summary>
public class InfrastructureException : Exception
{
    public InfrastructureException(string message, Exception innerException) : base(message, innerException) { }
}
