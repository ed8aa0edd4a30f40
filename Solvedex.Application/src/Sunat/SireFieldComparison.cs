using System.IO.Compression;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Campo comparado entre el registro SIRE y los registros de Fenrino, con la
/// indicación de si sus valores difieren.
/// </summary>
public sealed record SireFieldComparison(string Campo, string Sunat, string Fenrino, bool Difiere);
