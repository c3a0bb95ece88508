using System.Reflection;

namespace DraroMex.Interactive.Onboarding;

/// <summary>
/// Provides access to legal document content from embedded resources.
/// </summary>
public static class LegalDocuments
{
    /// <summary>Gets the privacy policy markdown content.</summary>
    public static string GetPrivacyPolicy() => LoadEmbeddedResource("privacy_policy.md");

    /// <summary>Gets the terms and conditions markdown content.</summary>
    public static string GetTermsAndConditions() => LoadEmbeddedResource("terms_and_conditions.md");

    /// <summary>
    /// Resource names are built as the namespace plus Legal plus the file name, so the embedded
    /// files must keep that folder path.
    /// </summary>
    private static string LoadEmbeddedResource(string fileName)
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resourceName = $"DraroMex.Interactive.Onboarding.Legal.{fileName}";

        using var stream = assembly.GetManifestResourceStream(resourceName);
        // A missing resource returns a placeholder string instead of throwing, so callers always
        // get displayable text.
        if (stream is null)
            return $"[Document not found: {fileName}]";

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
