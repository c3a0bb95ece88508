namespace DraroMex.Interactive.Onboarding;

/// <summary>
/// Persistent state of the onboarding wizard and accepted legal documents.
/// </summary>
public class OnboardingState
{
    /// <summary>Whether the user completed the onboarding wizard.</summary>
    public bool Completed { get; set; }

    /// <summary>UTC timestamp when onboarding was completed.</summary>
    public DateTime CompletedAt { get; set; }

    /// <summary>Selected language code (en, es, pt).</summary>
    public string Language { get; set; } = "en";

    /// <summary>Whether the user explicitly accepted the privacy policy.</summary>
    public bool PrivacyAccepted { get; set; }

    /// <summary>Whether the user explicitly accepted the terms and conditions.</summary>
    public bool TermsAccepted { get; set; }

    /// <summary>UTC timestamp of privacy policy acceptance.</summary>
    public DateTime? PrivacyAcceptedAt { get; set; }

    /// <summary>UTC timestamp of terms and conditions acceptance.</summary>
    public DateTime? TermsAcceptedAt { get; set; }
}
