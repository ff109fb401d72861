using System;
using System.Collections.Generic;

namespace Alvavan.UI.ViewModels;

// Per-row state of one link in the batch-add dialog. All properties notify, so
// checking a row or receiving a probed size/name from a worker updates the UI
// in place.
public sealed class BatchLinkItemViewModel : ViewModelBase
{
    private readonly Action? _checkedChanged;

    // `checkedChanged` lets the dialog keep its derived state (Select All ↔
    // none-checked) in step with row checkboxes.
    public BatchLinkItemViewModel(string url, Action? checkedChanged = null)
    {
        Url = url;
        _checkedChanged = checkedChanged;
        var (name, host) = Describe(url);
        DisplayName = name;
        DisplayHost = host;
    }

    public string Url { get; }
    // Filename from the URL (lower priority than the probed name).
    public string DisplayName { get; }
    public string DisplayHost { get; }

    private string? _probedName;
    // Server-reported filename, resolved by the probe worker — preferred over
    // the URL basename.
    public string? ProbedName
    {
        get => _probedName;
        // ShownName is derived from this property, so it must raise its own change notice here.
        set { if (Set(ref _probedName, value)) { Raise(nameof(ShownName)); } }
    }

    // Preferred name for display and for the filter box (probed, else from URL).
    public string ShownName => string.IsNullOrWhiteSpace(ProbedName) ? DisplayName : ProbedName!;

    private string _sizeText = "";
    public string SizeText
    {
        get => _sizeText;
        set => Set(ref _sizeText, value);
    }

    public bool IsVideo { get; set; }

    private bool _isAlreadyInList;              // a download with this url exists
    public bool IsAlreadyInList
    {
        get => _isAlreadyInList;
        set => Set(ref _isAlreadyInList, value);
    }

    private bool _visibleInFilter = true;       // filter box matched this row
    public bool IsVisibleInFilter
    {
        get => _visibleInFilter;
        set => Set(ref _visibleInFilter, value);
    }

    // An explicitly pre-checked file-shaped URL.
    public bool IsPrecheckedFile { get; set; }

    private bool _isChecked = true;
    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // The callback fires only on a real change, so setting the same value does not make
            // the dialog recompute its Select All state.
            if (Set(ref _isChecked, value))
            {
                _checkedChanged?.Invoke();
            }
        }
    }

    // File-extension match against an upper-case set of extensions.
    public bool HasExtensionIn(ISet<string> types)
    {
        // Extensions come only from the URL-derived name, never the probed name, so a
        // server-renamed file keeps its URL-based type match. A name ending in a dot or without
        // one never matches.
        var dot = DisplayName.LastIndexOf('.');
        return dot >= 0 && dot < DisplayName.Length - 1
            && types.Contains(DisplayName[(dot + 1)..].ToUpperInvariant());
    }

    // Filter-box match: filename (probed-name first) or host.
    public bool Matches(string? filter) => string.IsNullOrWhiteSpace(filter)
        || ShownName.Contains(filter, StringComparison.OrdinalIgnoreCase)
        || DisplayHost.Contains(filter, StringComparison.OrdinalIgnoreCase);

    // Filename + host from the URL's last path segment.
    private static (string name, string host) Describe(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            // Trailing slashes are trimmed first, so "/files/dir/" yields "dir" instead of an
            // empty segment.
            var last = uri.AbsolutePath.TrimEnd('/');
            var seg = last.Length > 0 ? last[(last.LastIndexOf('/') + 1)..] : "";
            var decoded = Uri.UnescapeDataString(seg);
            // A URL with no path segment, such as a bare host, falls back to the host as its name.
            // Percent-escapes are decoded, so "a%20b.zip" shows as "a b.zip".
            return (decoded.Length > 0 ? decoded : uri.Host, uri.Host);
        }
        // Text that is not an absolute URI is shown unchanged as its own name, with an empty host.
        return (url, "");
    }
}
