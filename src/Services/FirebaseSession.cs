namespace AiBoosterWinUI.Services;

/// <summary>A signed-in user's tokens, kept on disk so the sign-in survives a restart.</summary>
public sealed record FirebaseSession(string IdToken, string RefreshToken, string Email, DateTimeOffset ExpiresAt)
{
    // A token this close to its end is renewed first, so a request made with it does not expire on the way.
    public bool IsExpired => DateTimeOffset.UtcNow >= ExpiresAt - TimeSpan.FromMinutes(1);
}

/// <summary>How a token renewal ended.</summary>
public enum FirebaseAuthOutcome
{
    Success,
    /// <summary>The backend no longer accepts the refresh token: the user has to sign in again.</summary>
    Refused,
    /// <summary>The backend could not be reached or failed; the session is kept for a later try.</summary>
    TransientFailure,
}
