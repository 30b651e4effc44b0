namespace AiBoosterWinUI.Services;

/// <summary>The plan the backend reports for the signed-in user; Tier is "free" unless it says otherwise.</summary>
public sealed record SubscriptionStatus(bool Active, string Tier);
