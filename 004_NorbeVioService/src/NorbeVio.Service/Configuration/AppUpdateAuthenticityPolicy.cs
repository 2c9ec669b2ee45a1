/*
 * Names the three update authenticity policies that configuration can select.
 */
namespace NorbeVio.Service.Configuration;

public enum AppUpdateAuthenticityPolicy
{
    RequireTrustedPublisher,
    AllowUnsignedClosedBeta,
    RequireArtifactSigning
}
