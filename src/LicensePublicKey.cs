namespace InvExport;

using System.Security.Cryptography;

/// <summary>
/// The tool's licence public key as a base64 SubjectPublicKeyInfo literal. It is public;
/// only the private half stays out of the shipped tool.
/// </summary>
internal static class LicensePublicKey
{
    /// <summary>
    /// Altering any character changes the key, so licences signed for it stop verifying.
    /// </summary>
    public const string Spki =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMCxH9oz/V371saq8ejK+/dGamVyIafmhB3sxfGlflnuH0f/fRl38" +
        "vJ4wRUvV+c9hUSJO0nzvEXgnk3ssZRZu5Q==";
}
