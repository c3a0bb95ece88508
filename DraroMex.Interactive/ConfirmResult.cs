namespace DraroMex.Interactive;

/// <summary>
/// Result of the confirmation prompt: Yes (this one), No (skip), or All (rest of session).
/// </summary>
public enum ConfirmResult { Yes, No, All }
