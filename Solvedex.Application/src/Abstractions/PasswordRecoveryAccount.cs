/*
 * Holds a user's recovery details and derives whether an email exists, plus a masked form of it
 * for display.
 */
namespace Solvedex.Application.Abstractions;

public sealed class PasswordRecoveryAccount
{
    public Guid UserId { get; init; }

    public string Username { get; init; } = string.Empty;

    public string? Email { get; init; }

    public bool HasRecoveryCode { get; init; }

    public bool HasEmail => !string.IsNullOrWhiteSpace(Email);

    public string MaskedEmail
    {
        get
        {
            if (!HasEmail)
            {
                return string.Empty;
            }

            var normalizedEmail = Email!.Trim();
            var atIndex = normalizedEmail.IndexOf('@');

            // With no @, or an @ in first position, the trimmed address is returned unmasked.
            if (atIndex <= 0)
            {
                return normalizedEmail;
            }

            var localPart = normalizedEmail[..atIndex];
            var domainPart = normalizedEmail[atIndex..];
            var visiblePrefix = localPart.Length <= 2
                ? localPart[..1]
                : localPart[..2];

            var maskedCount = Math.Max(3, localPart.Length - visiblePrefix.Length);
            return $"{visiblePrefix}{new string('*', maskedCount)}{domainPart}";
        }
    }
}
