namespace NorbeVio.Service.Security;

/// <summary>
/// The crash-consistency points at which identity storage written by the beta1 layout is migrated
/// into fixed storage. This build reads and writes only the fixed layout: there is no beta1 state
/// to reconcile, so every point passes through and no clear is taken over.
/// </summary>
internal static class Beta1StorageMigration
{
    public const int PartialAccountSwitchDeleted = 1;
    public const int PartialReprovisionDeleted = 2;

    public static void BeforeIdentityRead(string legacyPath)
    {
    }

    public static void BeforeIdentityWrite(string legacyPath)
    {
    }

    public static void BeforeIdentityMutation(string legacyPath)
    {
    }

    public static void BeforeIdentityClear(string legacyPath)
    {
    }

    public static void AfterIdentityClear(string legacyPath)
    {
    }

    public static void BeforeDeviceGeneration(string legacyPath)
    {
    }

    public static void BeforeReprovisionSourceReconciliation(string legacyPath)
    {
    }

    public static void StageReprovisionCandidate(string legacyPath, byte[] ciphertext)
    {
    }

    public static void StageIdentityPublication(string legacyPath, byte[] ciphertext)
    {
    }

    /// <summary>Returns false: reprovisioning does not continue a beta1 reprovision, so the caller clears the stale client identity.</summary>
    public static bool BeginReprovision(string legacyPath, string ownerUserId, string replacedDeviceId) => false;

    public static bool TryClearIdentity(string legacyPath) => false;

    public static bool TryClearIdentitySet(string identityPath, int partialState) => false;
}
