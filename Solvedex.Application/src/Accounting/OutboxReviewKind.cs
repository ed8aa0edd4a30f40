namespace Solvedex.Application.Accounting;

/// <summary>Qué encontró la revisión de un outbox en FENRINO.</summary>
public enum OutboxReviewKind
{
    /// <summary>No se pudo revisar (no existe o FENRINO no respondió).</summary>
    Unknown,
    /// <summary>Falta asignar la cuenta contable.</summary>
    MissingAccount,
    /// <summary>Ya está en FENRINO.</summary>
    AlreadyPosted,
    /// <summary>Hay líneas en FENRINO que calzan, sin saber cuál es la suya.</summary>
    Ambiguous,
    /// <summary>No está en FENRINO: se puede enviar.</summary>
    NotPosted,

    AccountNotAssigned = MissingAccount,
    AlreadyInFenrino = AlreadyPosted,
    FoundMatching = Ambiguous,
    NotFound = NotPosted,
}
