using System.Globalization;
using Avalonia.Media;

using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

/// <summary>A navigation entry (AllJobs, categories, queues).
///
/// <para><b>Label is observable</b>, so the nav labels (<c>"همه‌ی دانلودها"</c>, <c>"تمام شده"</c>, …)
/// can follow a language change.</para></summary>
public sealed class SidebarItemViewModel : ViewModelBase
{
    public required string Key { get; init; }
    private string _label = "";
    /// <summary>
    /// Set raises change notification only when the value differs.
    /// </summary>
    public string Label { get => _label; set => Set(ref _label, value); }

    private int _count;
    public int Count
    {
        get => _count;
        set
        {
            if (Set(ref _count, value))
            {
                // CountStr is computed, so it has to be raised whenever Count changes.
                Raise(nameof(CountStr));
            }
        }
    }

    /// <summary>The localized rendering of <see cref="Count"/>.
    ///
    /// <para>It depends on the current language's digits as well as on the count, so
    /// <see cref="RefreshLocalizedCount"/> raises it again after a language change.</para></summary>
    public string CountStr => UiCulture.Digits(_count.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Call after a language change: the count is unchanged, so the Count setter would not raise
    /// CountStr.
    /// </summary>
    public void RefreshLocalizedCount() => Raise(nameof(CountStr));
    private bool _isActive;
    public bool IsActive
    {
        get => _isActive;
        set => Set(ref _isActive, value);
    }

    private bool _isAddUrlSelected;
    public bool IsAddUrlSelected
    {
        get => _isAddUrlSelected;
        set => Set(ref _isAddUrlSelected, value);
    }
    /// <summary>
    /// Dot and IconData are not required and may stay null when an initializer omits them.
    /// </summary>
    public IBrush Dot { get; init; }
    public string IconData { get; init; }
}
