// Stand-in for the maker's licensing and logging libraries (KeyLibrary.New): the states a stored
// licence and its renewal can be in.
namespace KeyLibrary.New;

/// <summary>How an attempt to renew an expired subscription ended.</summary>
public enum RenewalOutcome
{
    None,
    Pending,
    TransientFailure,
    LicenseBusy,
    ServerError,
}

/// <summary>What was found where the licence is stored.</summary>
public enum StoredLicenseStatus
{
    /// <summary>No licence is installed. The stand-in always reports this.</summary>
    NotInstalled,
}
