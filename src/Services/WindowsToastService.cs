using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Alvavan.UI.Services;

/// <summary>
/// Windows OS-native toasts via Windows Runtime COM, called directly through
/// <c>RoInitialize</c> / <c>RoGetActivationFactory</c> /
/// <c>RoActivateInstance</c> and explicit COM vtable calls — no WinRT
/// projection assembly. Wraps <see cref="WinRtToast"/>, which throws on any
/// WinRT failure; this service returns <c>false</c> instead so the
/// notification path never throws.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsToastService : IOsToastService
{
    /// <summary>
    /// Stable AUMID id used when unpackaged (registered by this service).
    /// </summary>
    public const string DirectAumid = "ObvaRo.PersianDownloadManager.Direct";

    private readonly Func<string?> _iconPathProvider;
    private bool _initialized;
    private bool _available;
    private string? _aumid;

    /// <param name="iconPathProvider">Resolves an on-disk icon file for the unpackaged AUMID registration. Called lazily inside <see cref="TryShow"/>'s first-call <see cref="Initialize"/>; an exception is swallowed and no icon is used. Default: no icon.</param>
    public WindowsToastService(Func<string?>? iconPathProvider = null) =>
        _iconPathProvider = iconPathProvider ?? (() => null);

    /// <summary>
    /// Shows an OS-native toast. Returns <c>false</c> (never throws) when
    /// the OS approach can't be used: not Windows, the notification
    /// provider is unavailable, or any WinRT call fails.
    /// </summary>
    public bool TryShow(string title, string message)
    {
        try
        {
            // Checked on every call and before initialization, so unsupported systems never reach
            // the registry or combase.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763, 0))
                return false;

            if (!_initialized)
            {
                // Set before Initialize runs: if it throws, the catch below leaves _available
                // false and initialization is never retried.
                _initialized = true;
                _available = Initialize();
            }

            if (!_available)
                return false;

            WinRtToast.Show(_aumid, BuildToastXml(title, message));
            return true;
        }
        catch
        {
            // Any failure, including a failed Show, turns OS toasts off for this instance's
            // lifetime; later calls return false without touching WinRT.
            _available = false;
            return false;
        }
    }

    private bool Initialize()
    {
        // Packaged: Windows resolves the app via the package identity — no
        // AUMID needed on the toast XML, and nothing to register.
        if (IsPackaged())
        {
            // A null AUMID makes WinRtToast use the notifier without an id.
            _aumid = null;
            return true;
        }

        // Unpackaged: use a stable custom AUMID, registered idempotently
        // before we ever construct a ToastNotification.
        _aumid = DirectAumid;
        // Registration must come before the first Show; a registry failure throws out of here and
        // is caught by TryShow.
        RegisterAumid(DirectAumid, displayName: "Persian Download Manager", iconPath: TryGetIconPath());
        return true;
    }

    private string? TryGetIconPath()
    {
        try
        {
            // The provider runs at most once per instance, inside the first TryShow.
            return _iconPathProvider();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the ToastGeneric toast XML (one heading line + one body line).
    /// Title and message are XML-escaped so notification text can never
    /// inject extra XML elements.
    /// </summary>
    public static string BuildToastXml(string title, string message) =>
        "<toast><visual><binding template=\"ToastGeneric\">"
        + $"<text>{EscapeXml(title)}</text>"
        + $"<text>{EscapeXml(message)}</text>"
        + "</binding></visual></toast>";

    public static string EscapeXml(string s)
    {
        var sb = new StringBuilder(s.Length + 8);
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '&': sb.Append("&amp;"); break;
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                case '"': sb.Append("&quot;"); break;
                case '\'': sb.Append("&apos;"); break;
                default: sb.Append(ch); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// The exactly-what-unpackaged-registration-writes data, computed without
    /// touching the registry (<c>IconUri</c> is present only when an icon
    /// path is given).
    /// </summary>
    public static (string KeyPath, (string Name, string Value)[] Values) AumidRegistration(
        string aumid, string displayName, string? iconPath)
    {
        // Only a null path omits IconUri; an empty string is written as given.
        var values = iconPath is null
            ? new[] { ("DisplayName", displayName) }
            : new[] { ("DisplayName", displayName), ("IconUri", iconPath) };
        return (AumidKeyPath(aumid), values);
    }

    /// <summary>
    /// <c>HKCU\SOFTWARE\Classes\AppUserModelId\&lt;aumid&gt;</c> — the
    /// documented location for an unpackaged app's AUMID toast registration
    /// (DisplayName / IconUri live directly under this key).
    /// </summary>
    public static string AumidKeyPath(string aumid) =>
        $"SOFTWARE\\Classes\\AppUserModelId\\{aumid}";

    /// <summary>
    /// Writes (idempotently — only when the value differs) the HKCU AUMID
    /// subtree Windows needs to attribute toasts to an unpackaged app.
    /// </summary>
    private static void RegisterAumid(string aumid, string displayName, string? iconPath)
    {
        var (keyPath, values) = AumidRegistration(aumid, displayName, iconPath);

        // CreateSubKey opens the key when it already exists, so repeated runs reuse it.
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
        foreach (var (name, value) in values)
        {
            // GetValue returns the stored string or null, so unchanged values are skipped and
            // repeated startups write nothing.
            if (!Equals(key.GetValue(name), value))
                key.SetValue(name, value);
        }
    }

    private static bool IsPackaged()
    {
        int length = 0;
        // With a zero-length buffer a packaged process gets a buffer-too-small error rather than
        // success, so any result other than the no-package code counts as packaged.
        return GetCurrentPackageFullName(ref length, null) != 15700; // APPMODEL_ERROR_NO_PACKAGE
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder? packageFullName);
}

/// <summary>
/// Raw Windows Runtime toast via <c>RoInitialize</c> /
/// <c>RoGetActivationFactory</c> / <c>RoActivateInstance</c> + explicit
/// COM vtable calls — no WinRT projection assembly. Throws on a COM
/// failure; <see cref="WindowsToastService"/> converts that to
/// <c>false</c>. Uses the AUMID-specific notifier when an AUMID is given
/// (packaged apps pass null).
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WinRtToast
{
    private static readonly Guid IidToastNotificationManagerStatics = new("50AC103F-D235-4598-BBEF-98FE4D1A3AD4");
    private static readonly Guid IidToastNotificationFactory = new("04124B20-82C6-4229-B109-FD9ED4662B53");
    private static readonly Guid IidXmlDocumentIO = new("6CD0E74E-EE65-4489-9EBF-CA43E87BA637");
    private static readonly Guid IidXmlDocument = new("F7F3A506-1E87-42D6-BCFB-B8C809FA5494");

    private const int Slot0 = 6; // first method after IUnknown + IInspectable: LoadXml / CreateToastNotification / CreateToastNotifier / Show
    private const int Slot1 = 7; // CreateToastNotifierWithId

    /// <summary>
    /// Each delegate returns the method's HRESULT; out results are new COM references the caller
    /// must release.
    /// </summary>
    private delegate int Fn0In1Out(nint @this, out nint result);
    private delegate int Fn1In(nint @this, nint arg);
    private delegate int Fn1In1Out(nint @this, nint arg, out nint result);

    [DllImport("combase.dll")]
    private static extern int RoInitialize(int initType);

    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(nint activatableClassId, ref Guid iid, out nint factory);

    [DllImport("combase.dll")]
    private static extern int RoActivateInstance(nint activatableClassId, out nint instance);

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string sourceString, int length, out nint hstring);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(nint hstring);

    public static void Show(string? aumid, string xml)
    {
        // 1 = RO_INIT_MULTITHREADED. S_OK, S_FALSE (already initialized) and
        // RPC_E_CHANGED_MODE (initialized in another mode) are all fine.
        var initHr = RoInitialize(1);
        // S_FALSE is positive and passes the negative test; only other negative HRESULTs throw.
        if (initHr < 0 && initHr != unchecked((int)0x80010106))
            Marshal.ThrowExceptionForHR(initHr);

        nint xmlDocInspectable = nint.Zero, docIo = nint.Zero, doc = nint.Zero;
        nint toastFactory = nint.Zero, toast = nint.Zero;
        nint statics = nint.Zero, toaster = nint.Zero;

        try
        {
            xmlDocInspectable = ActivateInstance("Windows.Data.Xml.Dom.XmlDocument");

            // QueryInterface adds a reference, so docIo and doc are released separately from
            // xmlDocInspectable.
            docIo = QueryInterface(xmlDocInspectable, IidXmlDocumentIO);
            // Slot 6 of IXmlDocumentIO is LoadXml; malformed XML fails here with an HRESULT,
            // before any toast exists.
            WithHString(xml, hXml => Invoke1In(docIo, Slot0, hXml));

            doc = QueryInterface(xmlDocInspectable, IidXmlDocument);
            toastFactory = GetActivationFactory("Windows.UI.Notifications.ToastNotification", IidToastNotificationFactory);
            // CreateToastNotification takes the IXmlDocument interface, not the IInspectable
            // returned by activation.
            toast = Invoke1In1Out(toastFactory, Slot0, doc);

            statics = GetActivationFactory("Windows.UI.Notifications.ToastNotificationManager", IidToastNotificationManagerStatics);
            // No AUMID: CreateToastNotifier() at slot 6. With one:
            // CreateToastNotifierWithId(hstring) at slot 7; the HSTRING is freed once the notifier
            // is returned.
            toaster = aumid is null
                ? Invoke0In1Out(statics, Slot0)
                : WithHString(aumid, h => Invoke1In1Out(statics, Slot1, h));

            Invoke1In(toaster, Slot0, toast);
        }
        finally
        {
            // Released in reverse order of acquisition; pointers still zero because an earlier
            // step threw are skipped.
            ReleaseAll(toaster, statics, toast, toastFactory, doc, docIo, xmlDocInspectable);
        }
    }

    /// <summary>
    /// An object's first word points to its vtable. On 64-bit, slot 6 sits at byte offset 48 and
    /// slot 7 at 56.
    /// </summary>
    private static nint Vtbl(nint obj, int slot) =>
        Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), slot * nint.Size);

    /// <summary>
    /// ThrowExceptionForHR does nothing for zero or positive HRESULTs, so only failures throw.
    /// </summary>
    private static void Invoke1In(nint obj, int slot, nint arg) =>
        Marshal.ThrowExceptionForHR(
            Marshal.GetDelegateForFunctionPointer<Fn1In>(Vtbl(obj, slot))(obj, arg));

    private static nint Invoke0In1Out(nint obj, int slot)
    {
        Marshal.ThrowExceptionForHR(
            Marshal.GetDelegateForFunctionPointer<Fn0In1Out>(Vtbl(obj, slot))(obj, out var result));
        return result;
    }

    private static nint Invoke1In1Out(nint obj, int slot, nint arg)
    {
        Marshal.ThrowExceptionForHR(
            Marshal.GetDelegateForFunctionPointer<Fn1In1Out>(Vtbl(obj, slot))(obj, arg, out var result));
        return result;
    }

    private static nint QueryInterface(nint obj, Guid iid)
    {
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(obj, in iid, out var ifc));
        return ifc;
    }

    private static nint GetActivationFactory(string runtimeClass, Guid iid) =>
        WithHString(runtimeClass, h =>
        {
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(h, ref iid, out var result));
            return result;
        });

    private static nint ActivateInstance(string runtimeClass) =>
        WithHString(runtimeClass, h =>
        {
            Marshal.ThrowExceptionForHR(RoActivateInstance(h, out var result));
            return result;
        });

    private static void WithHString(string s, Action<nint> use) =>
        WithHString(s, h => { use(h); return nint.Zero; });

    private static nint WithHString(string s, Func<nint, nint> use)
    {
        // Length is in UTF-16 code units, matching string.Length.
        Marshal.ThrowExceptionForHR(WindowsCreateString(s, s.Length, out var hstring));
        try
        {
            return use(hstring);
        }
        finally
        {
            // Runs even when the callback throws; its own HRESULT is ignored.
            WindowsDeleteString(hstring);
        }
    }

    private static void ReleaseAll(params nint[] ptrs)
    {
        foreach (var ptr in ptrs)
        {
            if (ptr != nint.Zero)
                Marshal.Release(ptr);
        }
    }
}
