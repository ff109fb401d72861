/*
 * Holds the widths of the seven dashboard table columns and exposes each one both as a double and
 * as a GridLength, plus the summed table width. Every width setter goes through SetColumn, which
 * clamps and rounds the value and raises property notifications for the width, its matching Length
 * property, TableWidth and IsDefault. The Changed event is separate: it fires only from Reset and
 * NotifyChanged, so ordinary width assignments, including those made by Load, do not raise it.
 * Load reads persisted widths, and ApplyTo copies the current widths into a settings record.
 */
using Avalonia.Controls;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

/// <summary>Persisted dashboard table widths.</summary>
public sealed class ColumnLayoutViewModel : ViewModelBase
{
    public const double DefaultSize = 84, DefaultStatus = 140, DefaultSpeed = 92, DefaultQueue = 36, DefaultEta = 76, DefaultDate = 104;
    public const double DefaultName = 506;
    public const double MinColumn = 32, MaxColumn = 420;
    public const double MinName = 180, MaxName = 1200;
    public const double SelectColumn = 26;
    /// <summary>
    /// Added to the seven column widths in TableWidth; with every default the table is 150 + 506 +
    /// 84 + 140 + 92 + 36 + 76 + 104 = 1188.
    /// </summary>
    public const double Chrome = 150;
    public enum Column { Name, Size, Status, Speed, Queue, Eta, Date }

    private double _name = DefaultName, _size = DefaultSize, _status = DefaultStatus, _speed = DefaultSpeed, _queue = DefaultQueue, _eta = DefaultEta, _date = DefaultDate;
    public event Action? Changed;

    public double NameWidth { get => _name; set => SetColumn(ref _name, value, nameof(NameWidth), MinName, MaxName); }
    public double SizeWidth { get => _size; set => SetColumn(ref _size, value, nameof(SizeWidth)); }
    public double StatusWidth { get => _status; set => SetColumn(ref _status, value, nameof(StatusWidth)); }
    public double SpeedWidth { get => _speed; set => SetColumn(ref _speed, value, nameof(SpeedWidth)); }
    public double QueueWidth { get => _queue; set => SetColumn(ref _queue, value, nameof(QueueWidth)); }
    public double EtaWidth { get => _eta; set => SetColumn(ref _eta, value, nameof(EtaWidth)); }
    public double DateWidth { get => _date; set => SetColumn(ref _date, value, nameof(DateWidth)); }

    public GridLength NameLength => new(_name);
    public GridLength SizeLength => new(_size);
    public GridLength StatusLength => new(_status);
    public GridLength SpeedLength => new(_speed);
    public GridLength QueueLength => new(_queue);
    public GridLength EtaLength => new(_eta);
    public GridLength DateLength => new(_date);

    public double TableWidth => Chrome + _name + _size + _status + _speed + _queue + _eta + _date;
    /// <summary>
    /// Exact equality is reliable here because SetColumn stores only rounded whole numbers and
    /// every default is a whole number.
    /// </summary>
    public bool IsDefault => _name == DefaultName && _size == DefaultSize && _status == DefaultStatus &&
        _speed == DefaultSpeed && _queue == DefaultQueue && _eta == DefaultEta && _date == DefaultDate;

    /// <summary>
    /// Any value not matched by a named case, including an undefined cast to Column, falls through
    /// to the Date width.
    /// </summary>
    public double Get(Column column) => column switch
    {
        Column.Name => NameWidth, Column.Size => SizeWidth, Column.Status => StatusWidth,
        Column.Speed => SpeedWidth, Column.Queue => QueueWidth, Column.Eta => EtaWidth,
        _ => DateWidth,
    };

    public void Set(Column column, double width)
    {
        // As in Get, anything unmatched writes the Date width.
        switch (column)
        {
            case Column.Name: NameWidth = width; break;
            case Column.Size: SizeWidth = width; break;
            case Column.Status: StatusWidth = width; break;
            case Column.Speed: SpeedWidth = width; break;
            case Column.Queue: QueueWidth = width; break;
            case Column.Eta: EtaWidth = width; break;
            default: DateWidth = width; break;
        }
    }

    /// <summary>
    /// Each setter raises its own property notifications, and only columns whose value actually
    /// changes raise them; Changed is then invoked once after all seven are reset.
    /// </summary>
    public void Reset()
    {
        NameWidth = DefaultName;
        SizeWidth = DefaultSize;
        StatusWidth = DefaultStatus;
        SpeedWidth = DefaultSpeed;
        QueueWidth = DefaultQueue;
        EtaWidth = DefaultEta;
        DateWidth = DefaultDate;
        Changed?.Invoke();
    }

    public void NotifyChanged() => Changed?.Invoke();

    public void Load(UiSettings settings)
    {
        // Sane runs before the setter, so an out-of-range stored value falls back to the default
        // instead of being clamped; for example, a stored name width of 1500 becomes 506, not
        // 1200, and NaN fails both comparisons and also becomes the default.
        NameWidth = Sane(settings.ColWidthName, DefaultName, MinName, MaxName); SizeWidth = Sane(settings.ColWidthSize, DefaultSize);
        StatusWidth = Sane(settings.ColWidthStatus, DefaultStatus); SpeedWidth = Sane(settings.ColWidthSpeed, DefaultSpeed);
        QueueWidth = Sane(settings.ColWidthQueue, DefaultQueue); EtaWidth = Sane(settings.ColWidthEta, DefaultEta);
        DateWidth = Sane(settings.ColWidthDate, DefaultDate);
    }

    /// <summary>
    /// The with expression returns a new record, so the caller's settings instance is left as it
    /// was.
    /// </summary>
    public UiSettings ApplyTo(UiSettings settings) => settings with
    {
        ColWidthName = NameWidth, ColWidthSize = SizeWidth, ColWidthStatus = StatusWidth,
        ColWidthSpeed = SpeedWidth, ColWidthQueue = QueueWidth, ColWidthEta = EtaWidth, ColWidthDate = DateWidth,
    };

    private static double Sane(double stored, double fallback, double min = MinColumn, double max = MaxColumn) =>
        stored >= min && stored <= max ? stored : fallback;

    private void SetColumn(ref double field, double value, string name, double min = MinColumn, double max = MaxColumn)
    {
        // A NaN or infinite value keeps the current width, then clamping applies; a size of 500
        // becomes 420, and 40.6 clamps to itself and rounds to 41 on the next line.
        var next = Math.Clamp(double.IsFinite(value) ? value : field, min, max);
        next = Math.Round(next);
        // Skipping near-equal values keeps redundant assignments, such as Reset on an already
        // default layout, from raising any notifications.
        if (Math.Abs(field - next) < 0.01)
            return;
        field = next;
        Raise(name);
        // Relies on every width property name ending in Width with a Length twin, so SizeWidth
        // also notifies SizeLength.
        Raise(name.Replace("Width", "Length", StringComparison.Ordinal));
        Raise(nameof(TableWidth));
        Raise(nameof(IsDefault));
    }
}
