/*
 * Drives the capture confirmation view model against a running engine. A capture sent as the
 * browser host shows up in the engine's app snapshot and is passed to SetCapture together with the
 * save folder. The test then checks the results of the view model's commands and the window's
 * text. The window test checks that each newer capture replaces the save-as path of the one before
 * it.
 */
using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using Xunit;

namespace Alvavan.UI.Tests;

/// <summary>The browser capture window's view model, as App builds it for an active_capture_changed.</summary>
[Collection(UiCultureCollection.Name)]
public sealed class CaptureConfirmTests : EngineViewModelTests
{
    [AvaloniaFact]
    public async Task Download_later_confirms_the_capture_and_holds_the_download()
    {
        await _daemon.SendAsHostAsync("capture.browser", new { url = _server.Url, source = "chrome" });
        // The capture is read from the engine's snapshot, the same way App receives it.
        var capture = (await _daemon.Client().GetAppSnapshotAsync()).ActiveCapture;
        var vm = new CaptureConfirmViewModel(_daemon.Client(), new UiLogService(null), new UiSettingsStore(),
            UiStrings.En, FlowDirection.LeftToRight);
        var closed = false;
        vm.CloseRequested += () => closed = true;
        vm.SetCapture(capture, _daemon.SaveDir);

        vm.LaterCommand.Execute(null);
        await Until(() => closed);
        // Choosing Later leaves the download paused in the engine and clears the active capture.
        await UntilEngine(s => s.Downloads is [{ Status: "paused" }] && s.ActiveCapture is null);
    }

    [AvaloniaFact]
    public async Task A_newer_capture_in_the_same_folder_shows_its_own_name_on_the_save_as_line()
    {
        var vm = new CaptureConfirmViewModel(_daemon.Client(), new UiLogService(null), new UiSettingsStore(),
            UiStrings.En, FlowDirection.LeftToRight);
        var window = new CaptureConfirmWindow { DataContext = vm };
        window.Show();
        foreach (var name in new[] { "first.zip", "second.zip" })
        {
            await _daemon.SendAsHostAsync("capture.browser", new { url = _server.Url, source = "chrome", filename = name });
            vm.SetCapture((await _daemon.Client().GetAppSnapshotAsync()).ActiveCapture!, _daemon.SaveDir);
            var line = Path.Combine(_daemon.SaveDir, name);
            // Waits until some TextBlock shows the full path for this capture's name, which proves
            // that second.zip replaced first.zip.
            await Until(() => window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == line));
        }
        window.Close();
        vm.Detach();
    }
}
