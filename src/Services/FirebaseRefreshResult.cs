/*
 * Carries a refresh's outcome alongside a session that may be null.
 */
namespace AiBoosterWinUI.Services;

/// <summary>
/// Readonly record struct: compared by value across both fields.
/// </summary>
public readonly record struct FirebaseRefreshResult(
    FirebaseSession? Session,
    FirebaseAuthOutcome Outcome);
