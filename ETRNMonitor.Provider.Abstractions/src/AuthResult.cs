namespace ETRNMonitor.Provider.Abstractions;

/// <summary>
/// What an <c>IAuthenticator.AuthenticateAsync</c> call returns. Not a
/// <c>(bool success, string? error)</c> tuple on purpose: the UI must be able to tell "the credentials
/// were wrong" (<see cref="Failed"/>) apart from "the account has 2FA on, give me the one-time code"
/// (<see cref="NeedSecondFactor"/>), because those are two different dialogs.
/// </summary>
public abstract record AuthResult
{
    /// <summary>
    /// With a private constructor, only the nested records can derive. Ok, NeedSecondFactor and
    /// Failed are therefore the only outcomes, and a switch over them is exhaustive.
    /// </summary>
    private AuthResult() { }

    /// <summary>Authentication succeeded; the provider has stashed whatever it needs to call the provider.</summary>
    public sealed record Ok : AuthResult;

    /// <summary>
    /// First factor was accepted but the provider wants a second factor — a one-time code from an
    /// authenticator app, an SMS code, a push approval. <paramref name="FieldKey"/> names the
    /// <see cref="AuthField"/> that should be shown with an input (its prompt/placeholder in the
    /// manifest); the UI surfaces it and calls <c>IAuthenticator.CompleteSecondFactorAsync</c>
    /// with that same key.
    /// </summary>
    /// <param name="FieldKey">Key of the field to prompt for next — must match a <see cref="AuthField.Key"/> in the provider's manifest.</param>
    public sealed record NeedSecondFactor(string FieldKey) : AuthResult;

    /// <summary>Authentication was rejected — bad password, bad PIN, expired credential.</summary>
    /// <param name="Message">Short, user-presentable reason ("wrong password", "certificate expired"); never echo credential values.</param>
    public sealed record Failed(string Message) : AuthResult;
}
