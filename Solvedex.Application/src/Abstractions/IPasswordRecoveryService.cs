namespace Solvedex.Application.Abstractions;

/// <summary>
/// Recuperación de contraseña SIN correo (esta app no envía emails): el usuario puede usar su
/// código de recuperación personal o, si es administrador, un código de emergencia que el Admin
/// genera en el acto y le dicta al usuario por teléfono/voz.
/// </summary>
public interface IPasswordRecoveryService
{
    /// <summary>Cuenta para el flujo de recuperación, o null si no existe. Los inactivos dan null:
    /// un usuario desactivado no puede reactivarse con un código.</summary>
    Task<PasswordRecoveryAccount?> FindAccountAsync(string usernameOrEmail, CancellationToken cancellationToken = default);

    /// <summary>Genera (o regenera) el código personal: lo devuelve SOLO esta vez — en la base
    /// queda guardado el hash. Regenerar invalida el anterior (la opción "perdí mi código" del login).</summary>
    Task<string> GenerateRecoveryCodeAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lets the login screen offer recovery by code only when the user has one; the plain code is
    /// not kept.
    /// </summary>
    Task<bool> HasRecoveryCodeAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>Restablece la contraseña con el código personal del propio usuario.</summary>
    Task ResetWithRecoveryCodeAsync(Guid userId, string recoveryCode, string newPassword, CancellationToken cancellationToken = default);

    /// <summary>Tras verificar el correo (el dueño lo abrió y dio el código): restablece la
    /// contraseña sin volver a pedir un código — probar que el correo es del dueño ya acredita
    /// que el usuario tenía la cuenta a su nombre.</summary>
    Task ResetAfterEmailVerificationAsync(Guid userId, string newPassword, CancellationToken cancellationToken = default);
}
