using System.Diagnostics;

namespace Alvavan.UI.Services;

/// <summary>
/// Opens the Microsoft Store, which updates the Store build, through its
/// <c>ms-windows-store:</c> deep links. Does nothing off Windows.
/// </summary>
public sealed class DeepLinkStoreGateway
{
    private readonly string? _productId;

    /// <param name="productId">The Store product id; null opens the Store's downloads and updates
    /// page, where the installed build's update shows.</param>
    public DeepLinkStoreGateway(string? productId) => _productId = productId;

    public void OpenStorePage()
    {
        if (!OperatingSystem.IsWindows()) return;
        var link = string.IsNullOrWhiteSpace(_productId)
            ? "ms-windows-store://downloadsandupdates"
            : "ms-windows-store://pdp/?productid=" + Uri.EscapeDataString(_productId.Trim());
        try { using var _ = Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { /* no Store on this machine */ }
    }
}
