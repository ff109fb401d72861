using Alvavan.UI.Models;

namespace Alvavan.UI.ViewModels;

/// <summary>
/// The engine's queue as last reported: its slots from <see cref="QueueStatusDto"/>, its
/// suspension and the paused count from <see cref="QueueControlStatusDto"/>. Only values that
/// changed raise PropertyChanged.
/// </summary>
public sealed class QueueStatusViewModel : ViewModelBase
{
    private uint _maxConcurrentDownloads;
    private uint _activeDownloads;
    private uint _queuedDownloads;
    private uint _availableSlots;
    private uint _pausedDownloads;
    private bool _queueSuspended;

    public uint MaxConcurrentDownloads { get => _maxConcurrentDownloads; private set => Set(ref _maxConcurrentDownloads, value); }
    public uint ActiveDownloads { get => _activeDownloads; private set => Set(ref _activeDownloads, value); }
    public uint QueuedDownloads { get => _queuedDownloads; private set => Set(ref _queuedDownloads, value); }
    public uint AvailableSlots { get => _availableSlots; private set => Set(ref _availableSlots, value); }
    public uint PausedDownloads { get => _pausedDownloads; private set => Set(ref _pausedDownloads, value); }

    /// <summary>While suspended the queue starts nothing on its own.</summary>
    public bool QueueSuspended { get => _queueSuspended; private set => Set(ref _queueSuspended, value); }

    public void Apply(QueueStatusDto status)
    {
        MaxConcurrentDownloads = status.MaxConcurrentDownloads;
        ActiveDownloads = status.ActiveDownloads;
        QueuedDownloads = status.QueuedDownloads;
        AvailableSlots = status.AvailableSlots;
    }

    public void Apply(QueueControlStatusDto control)
    {
        QueueSuspended = control.QueueSuspended;
        ActiveDownloads = control.ActiveDownloads;
        QueuedDownloads = control.QueuedDownloads;
        PausedDownloads = control.PausedDownloads;
    }
}
