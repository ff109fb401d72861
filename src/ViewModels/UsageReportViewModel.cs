using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

/// <summary>The usage-report screen's view model — the same recorded source as the shipped
/// Settings usage section (<see cref="UsageReport.Compute"/> over the shared store downloads).
/// Owns the period selector, the peak_bar heights (148px, height = max(2, bytes*148/peak)),
/// the largest-first categories with the 120px share bars, and the CSV export.</summary>
public sealed class UsageReportViewModel : ViewModelBase
{
    private const double MaxBarHeight = 148.0;
    private const double CategoryBarWidth = 120.0;

    private readonly AppStateStore _store;
    private readonly IUiSettingsStore _uiSettings;
    private readonly IUiLogService _log;
    private UsageReportData _data;
    private ReportPeriod _period;
    private const string PercentSign = "%";
    private double _quotaGb;

    public UsageReportViewModel(AppStateStore store, IUiSettingsStore uiSettings, IUiLogService log)
    {
        _store = store;
        _uiSettings = uiSettings;
        _log = log;
        _quotaGb = uiSettings.Load().ReportQuotaGb;
        // Any parameter other than "prev" or "year", including null, selects ThisMonth.
        SetPeriodCommand = new RelayCommand(p => Period = p switch
        {
            "prev" => ReportPeriod.PrevMonth,
            "year" => ReportPeriod.Year,
            _ => ReportPeriod.ThisMonth,
        });
        // Runs before any init-only `Now` is applied, so an injected clock first takes effect on
        // the next Refresh.
        _data = ComputeNow();
    }

    /// <summary>Current local time, injectable so tests pin "today".</summary>
    public Func<DateTime> Now { get; init; } = () => DateTime.Now;

    public ReportPeriod Period
    {
        get => _period;
        private set
        {
            // Set returns false for the current period, so choosing it again neither logs nor
            // recomputes.
            if (Set(ref _period, value))
            {
                _log.Log("report_period_changed", value.ToString());
                Raise(nameof(IsThisMonth));
                Raise(nameof(IsPrevMonth));
                Raise(nameof(IsYear));
                Refresh();
            }
        }
    }

    public bool IsThisMonth => Period == ReportPeriod.ThisMonth;
    public bool IsPrevMonth => Period == ReportPeriod.PrevMonth;
    public bool IsYear => Period == ReportPeriod.Year;
    public RelayCommand SetPeriodCommand { get; }
    public UiStrings T => UiStrings.For(Services.UiCulture.Lang);

    /// <summary>
    /// Passed to both Compute and PeriodBounds, so the chart and the CSV export use the same period
    /// boundaries.
    /// </summary>
    private static bool Jalali
    {
        get { var l = Services.UiCulture.Lang; return l == Services.UiLang.Fa || l == Services.UiLang.Ar; }
    }

    /// <summary>Re-derives all usage displays from the current store + period.</summary>
    public void Refresh()
    {
        _data = ComputeNow();
        // An empty property name tells bindings that every property changed, which covers all the
        // derived getters at once.
        Raise(string.Empty);
    }

    private UsageReportData ComputeNow()
    {
        return UsageReport.Compute(_store.Downloads.Select(d => d.ToUsageRow()).ToList(),
            Period, Now(), Jalali);
    }

    /// <summary>Value + unit halves of a formatted magnitude:
    /// "29.0 GB" → ("29.0","GB") on EN; Persian "۲۹٫۰ گیگابایت" → ("۲۹٫۰","گیگابایت").
    /// Splits on U+0020 (culture separators are ٫/\u066C, never ASCII space).</summary>
    private static (string Value, string Unit) Split(string formatted)
    {
        // Splits at the last space: "29.0 GB" gives ("29.0", "GB"). A string with no space, or
        // only a leading one, stays whole with an empty unit.
        var i = formatted.LastIndexOf(' ');
        return i > 0 ? (formatted[..i], formatted[(i + 1)..]) : (formatted, "");
    }

    // ---- totals grid (number + unit as two halves) ----

    public string TotalValueStr => Services.UiCulture.Digits(
        Split(Formatting.Bytes(_data.TotalBytes)).Value);

    public string TotalUnitStr => Split(Formatting.Bytes(_data.TotalBytes)).Unit;

    public string AvgValueStr => _data.AvgSpeedBps > 0
        ? Services.UiCulture.Digits(Split(Formatting.Speed((ulong)_data.AvgSpeedBps)).Value)
        : "—";

    public string AvgUnitStr => _data.AvgSpeedBps > 0
        ? Split(Formatting.Speed((ulong)_data.AvgSpeedBps)).Unit
        : "";

    public string PeakValueStr => _data.PeakFileSpeedBps > 0
        ? Services.UiCulture.Digits(Split(Formatting.Speed((ulong)_data.PeakFileSpeedBps)).Value)
        : "—";

    public string PeakUnitStr => _data.PeakFileSpeedBps > 0
        ? Split(Formatting.Speed((ulong)_data.PeakFileSpeedBps)).Unit
        : "";

    /// <summary>
    /// A null percent compares false, so it gets the "over" tone, while DeltaStr shows nothing.
    /// </summary>
    public string TotalDeltaTone => _data.TotalVsPrevPercent >= 0 ? "ok" : "over";

    public string AvgDeltaTone => _data.AvgVsPrevPercent >= 0 ? "ok" : "over";

    public string TotalStr => Formatting.Bytes(_data.TotalBytes);
    public string FilesCompletedStr => Services.UiCulture.Digits(_data.FilesCompleted.ToString());
    public string ActiveNowStr => string.Format(T.RepInProgressFmt,
        Services.UiCulture.Digits(_data.ActiveNow.ToString()));
    public string AvgSpeedStr => _data.AvgSpeedBps > 0 ? Formatting.Speed((ulong)_data.AvgSpeedBps) : "—";
    public string PeakSpeedStr => _data.PeakFileSpeedBps > 0 ? Formatting.Speed((ulong)_data.PeakFileSpeedBps) : "—";
    public string PeakWhenStr => _data.PeakFileCompletedAt is { } ms ? LocalizedDate.Format(ms) : "—";
    public string TotalDeltaStr => DeltaStr(_data.TotalVsPrevPercent);
    public bool TotalDeltaUp => _data.TotalVsPrevPercent is >= 0;
    public string AvgDeltaStr => DeltaStr(_data.AvgVsPrevPercent);
    public bool AvgDeltaUp => _data.AvgVsPrevPercent is >= 0;

    /// <summary>
    /// The arrow carries the sign and the number is the magnitude: -12 becomes "▼ 12% " plus
    /// RepVsPrev; null gives "".
    /// </summary>
    private string DeltaStr(int? pct) => pct is { } p
        ? (p >= 0 ? "▲ " : "▼ ") + Services.UiCulture.Digits(Math.Abs(p).ToString()) + "% " + T.RepVsPrev
        : "";

    /// <summary>"Peak: 17.8 GB" — the bars[].bytes maximum in the active period.</summary>
    public string PeakBarStr => _data.PeakBarBytes > 0
        ? string.Format(T.RepPeakDayFmt, Services.UiCulture.Digits(Formatting.Bytes(_data.PeakBarBytes)))
        : "";

    /// <summary>Chart bars with precomputed heights: the peak bar is dimmed mono grey, the
    /// today bar teal; height = max(2, bytes * 148 / peak).</summary>
    public IReadOnlyList<ReportBarViewModel> Bars =>
        _data.Bars.Select(b => new ReportBarViewModel(
                _data.PeakBarBytes > 0 ? Math.Max(2.0, b.Bytes * MaxBarHeight / _data.PeakBarBytes) : 2.0,
                b.IsToday ? "today" : (b.IsPeak && b.Bytes > 0 ? "peak" : "day")))
            .ToList();

    // Axis labels: first, middle and last bar position of the selected range.
    public string AxisStartStr => Services.UiCulture.Digits("1");
    /// <summary>
    /// Integer division: 30 or 31 bars both label "15"; with no bars the middle and end labels both
    /// read "0".
    /// </summary>
    public string AxisMidStr => Services.UiCulture.Digits((_data.Bars.Count / 2).ToString());
    public string AxisEndStr => Services.UiCulture.Digits(_data.Bars.Count.ToString());

    /// <summary>Largest-first category rows: share % number + a 120px
    /// bar whose width is the share % of the 120px track.</summary>
    public IReadOnlyList<ReportCategoryViewModel> Categories =>
        _data.Categories.Select(c => new ReportCategoryViewModel(
                T.CategoryLabel(c.Key), Services.UiCulture.Digits(Formatting.Bytes(c.Bytes)),
                Services.UiCulture.Digits(c.SharePercent.ToString()) + "%",
                c.ColorHex, Math.Max(2.0, c.SharePercent * CategoryBarWidth / 100.0)))
            .ToList();

    public bool HasCategories => _data.Categories.Count > 0;

    /// <summary>Stacked-bar segments in the categories' order; each width is the category's
    /// share of the total bytes as a percent of the 100% track.</summary>
    public IReadOnlyList<ReportCategoryViewModel> StackedSegments
    {
        get
        {
            // Summed as double, and an empty or all-zero set returns no segments, so the division
            // below never divides by zero.
            var total = _data.Categories.Sum(c => (double)c.Bytes);
            if (total <= 0) return [];
            // Width is share minus 0.6, floored at 1: 25% gives 24.4, and 0.2% gives 1. Key is
            // passed raw, not localized.
            return _data.Categories.Select(c => new ReportCategoryViewModel(
                    c.Key, "", "", c.ColorHex, Math.Max(1.0, c.Bytes / total * 100.0 - 0.6)))
                .ToList();
        }
    }

    // ---- quota progress (gauge — only when the user set a quota) ----

    /// <summary>The monthly bandwidth quota in GB entered by the user; 0 = none. Persists on
    /// change.</summary>
    public double QuotaGb
    {
        get => _quotaGb;
        set
        {
            // Finite + clamped: NaN becomes 0 and absurd magnitudes are capped.
            var v = double.IsFinite(value) ? Math.Clamp(value, 0.0, 100000.0) : 0.0;
            // Compared after clamping, so 200000 becomes 100000, and a value that clamps to the
            // current quota saves and logs nothing.
            if (Set(ref _quotaGb, v))
            {
                // Load-then-with-then-Save: the quota travels with the other settings.
                _uiSettings.Save(_uiSettings.Load() with { ReportQuotaGb = v });
                _log.Log("report_quota_changed", v > 0 ? "set" : "cleared");
                RaiseQuota();
            }
        }
    }

    /// <summary>The quota fill in 0-100 units.</summary>
    public double QuotaFillUnits => QuotaBarFraction * 100.0;

    /// <summary>Notifies every quota-dependent display.</summary>
    private void RaiseQuota()
    {
        // Every quota-dependent property must be listed here; QuotaGbText is raised by its own
        // setter instead.
        Raise(nameof(QuotaFillUnits));
        Raise(nameof(QuotaPercentStr));
        Raise(nameof(QuotaUsageStr));
        Raise(nameof(QuotaStateText));
        Raise(nameof(QuotaTone));
        Raise(nameof(QuotaBarFraction));
        Raise(nameof(HasQuota));
    }

    public bool HasQuota => QuotaGb > 0;

    /// <summary>
    /// Compares the selected period's total, not a calendar month's, against the quota.
    /// </summary>
    private QuotaState State => UsageReport.QuotaFor(_data.TotalBytes, QuotaGb);

    /// <summary>"47%" of the quota — whole percent of bytes / (limit×1e9).</summary>
    public string QuotaPercentStr => HasQuota
        ? Services.UiCulture.Digits(Math.Round(_data.TotalBytes / (QuotaGb * 1_000_000_000.0) * 100.0, 0).ToString("0")) + "%"
        : "—";

    /// <summary>
    /// GB means 10^9 bytes here: 50 GB is 50,000,000,000 bytes.
    /// </summary>
    public string QuotaUsageStr => Services.UiCulture.Digits(HasQuota
        ? Formatting.Bytes(_data.TotalBytes) + " / " + Formatting.Bytes((long)(QuotaGb * 1_000_000_000.0))
        : Formatting.Bytes(_data.TotalBytes));

    public string QuotaStateText => State switch
    {
        QuotaState.Ok => T.RepQuotaOk,
        QuotaState.Warn => T.RepQuotaWarn,
        QuotaState.Over => T.RepQuotaOver,
        _ => "",
    };

    public string QuotaTone => State switch
    {
        QuotaState.Warn => "warn",
        QuotaState.Over => "over",
        _ => "ok",
    };

    /// <summary>
    /// Capped at 1 so the bar never overflows; the percent text is not capped, so 60 GB against 50
    /// shows "120%" with a full bar.
    /// </summary>
    public double QuotaBarFraction => HasQuota
        ? Math.Min(1.0, _data.TotalBytes / (QuotaGb * 1_000_000_000.0))
        : 0.0;

    /// <summary>The editable quota as typed text: Persian/Arabic-Indic digits fold to their
    /// ASCII digit so fa-IR typing can be the number; empty/invalid clears to no-quota (0).</summary>
    public string QuotaGbText
    {
        // At most two decimals, so 12.345 shows "12.35"; no quota shows an empty box. Invariant
        // culture, as the setter parses it.
        get => QuotaGb > 0 ? QuotaGb.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
        set
        {
            var latin = new string(
                (value ?? "").Trim().Select(ch => ch switch
                {
                    >= '۰' and <= '۹' => (char)('0' + (ch - '۰')),
                    >= '٠' and <= '٩' => (char)('0' + (ch - '٠')),
                    _ => ch,
                }).ToArray());
            // Invariant culture makes "." the decimal point; a failed parse becomes 0, which
            // clears the quota. The QuotaGb setter then clamps the value.
            QuotaGb = double.TryParse(latin, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var gb) ? gb : 0.0;
            // Raised even when QuotaGb is unchanged, so the box re-shows the normalized text: "۲۵"
            // redisplays as "25".
            Raise(nameof(QuotaGbText));
        }
    }

    /// <summary>Top downloads by bytes — ranked (the report's row for "what used it").</summary>
    public IReadOnlyList<ReportTopFileViewModel> TopFiles =>
        _data.TopFiles.Select(f => new ReportTopFileViewModel(
                Services.UiCulture.Digits(f.Rank.ToString()),
                Formatting.ExtBadge(f.Filename),
                Formatting.MiddleEllipsis(f.Filename, 42, 22),
                LocalizedDate.Format(f.CompletedAt),
                Services.UiCulture.Digits(Formatting.Bytes(f.Bytes))))
            .ToList();

    public bool HasTopFiles => _data.TopFiles.Count > 0;

    /// <summary>Exports the recorded downloads of the selected period as UTF-8 CSV (only what
    /// the app recorded), through the shared save-file effect. Returns the saved path,
    /// or null on cancel.</summary>
    public async Task<string?> ExportCsvAsync(IFileSaver saver)
    {
        // Directories are left out here, though ComputeNow includes every download.
        var rows = _store.Downloads.Where(d => !d.IsDirectory).Select(d => d.ToUsageRow()).ToList();
        var (from, to) = UsageReport.PeriodBounds(Period, Now(), Jalali);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("filename,bytes,completed_at,category");
        foreach (var r in rows)
        {
            // Only finished downloads have a completion time to place in a period.
            if (r.CompletedAt is not { } completedAt) continue;
            // Converted to local time because the period bounds are local.
            var at = DateTimeOffset.FromUnixTimeMilliseconds(completedAt).ToLocalTime().DateTime;
            // The range is half-open: a download finished exactly at `to` belongs to the next
            // period.
            if (at < from || at >= to) continue;
            // The whole filename is quoted and its quotes doubled, so a"b,c is written as "a""b,c"
            // and stays one field.
            var filename = "\"" + r.Filename.Replace("\"", "\"\"") + "\"";
            sb.Append(filename).Append(',')
                .Append(r.DownloadedBytes).Append(',')
                .Append(at.ToString("yyyy-MM-dd HH:mm:ss")).Append(',')
                .AppendLine(Formatting.Category(r.Filename));
        }
        // The UTF-8 byte-order mark lets readers that look for it decode non-ASCII filenames
        // correctly.
        var bytes = System.Text.Encoding.UTF8.GetPreamble().Concat(System.Text.Encoding.UTF8.GetBytes(sb.ToString())).ToArray();
        // SaveAsync keeps the save-dialog cancel/failure contract (null = cancelled, throws on
        // failure).
        var path = await saver.SaveAsync("alvavan-usage-report.csv", bytes).ConfigureAwait(false);
        // Only the outcome is logged, never the chosen path.
        _log.Log("report_csv_exported", path is null ? "cancelled" : "saved");
        return path;
    }
}
