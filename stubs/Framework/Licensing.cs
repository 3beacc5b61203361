// Stand-in for the maker's licensing and logging libraries (Framework): the headless licence
// check. The maker's licence server can't be reached and is not rebuilt, so this stand-in
// refuses every licence: no key, setting, date or environment variable changes that.
using KeyLibrary;
using KeyLibrary.New;
using Serilog;

namespace Framework;

/// <summary>How the subscription check of an active key ended.</summary>
public enum FlexCheck
{
    Verified,
    NotVerified,
    TransientFailure,
}

/// <summary>The licence server's detail for a subscription check.</summary>
public sealed record FlexSubResult(int returnCode);

public sealed record ActiveLicenseKey(string RawKey);

public sealed record StoredLicense(string? ActivationId);

public sealed record LicenseRenewal(RenewalOutcome Outcome);

/// <summary>The licence as loaded: the usable key, what is stored, and the last renewal.</summary>
public sealed record LicenseState(ActiveLicenseKey? ActiveKey, StoredLicense? Stored, LicenseRenewal? Renewal, StoredLicenseStatus Status);

/// <summary>The maker's licence service. The stand-in has none to reach, so nothing is renewed.</summary>
public sealed class BelrovelLicenseService
{
    public LicenseState RenewIfExpired(LicenseState license) => license;
}

/// <summary>The maker's subscription verifier. The stand-in has none to reach, so nothing is verified.</summary>
public sealed class FlexVerifier
{
    public (FlexCheck, FlexSubResult?) Verify(LicenseState license, Guid machineId) => (FlexCheck.NotVerified, null);
}

public class LicenseLoader(Products product, string productName, BelrovelFolders folders, BelrovelLicenseService service, FlexVerifier verifier)
{
    /// <summary>No licence is ever installed: no active key, nothing stored, no renewal.</summary>
    public LicenseState Load(ILogger logger)
    {
        logger.Warning("no {productName} license ({product}) is installed for {folder}", productName, product, folders.Root);
        return new LicenseState(null, null, null, StoredLicenseStatus.NotInstalled);
    }

    /// <summary>Nothing can be renewed without the licence service: the state comes back as it was.</summary>
    public Task<LicenseState> RenewIfExpiredAsync(LicenseState license, ILogger logger, CancellationToken cancellationToken) =>
        Task.FromResult(service.RenewIfExpired(license));

    /// <summary>No subscription can be verified without the licence service: always NotVerified.</summary>
    public Task<(FlexCheck, FlexSubResult?)> VerifyFlexAsync(LicenseState license, Guid machineId, CancellationToken cancellationToken) =>
        Task.FromResult(verifier.Verify(license, machineId));
}
