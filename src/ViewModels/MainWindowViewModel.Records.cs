using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Logging;
using Avalonia.Threading;
using Alvavan.UI.Models;
using Alvavan.UI.Services;
using Avalonia.Media.Imaging;

namespace Alvavan.UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    public sealed partial record UpdateNoteGroup;

    /// <summary>One row of the feedback diag block — display label + live value.</summary>
    public sealed record FeedbackDiagItem(string Key, string Value);

    /// <summary>
    /// Groups the source file stem with its import outcome, so both travel together as a single
    /// immutable value.
    /// </summary>
    private sealed record ImportContext(string FileStem, LinkImportResult Result);
}
