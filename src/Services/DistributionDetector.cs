namespace Alvavan.UI.Services;

/// <summary>How this copy of the program was installed. The store build is one kind under two names.</summary>
public enum DistributionKind
{
    Direct,
    Store,
    MicrosoftStore = Store,
    Snap,
    Test,
}
