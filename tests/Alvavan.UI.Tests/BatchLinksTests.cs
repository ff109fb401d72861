using Avalonia.Headless.XUnit;
using Xunit;

namespace Alvavan.UI.Tests;

/// <summary>A page's links sent by the browser extension, through the batch dialog into the engine.</summary>
[Collection(UiCultureCollection.Name)]
public sealed class BatchLinksTests : EngineViewModelTests
{
    [AvaloniaFact]
    public async Task Page_links_open_the_batch_dialog_and_add_puts_the_checked_file_links_in_the_engine()
    {
        var vm = await StartedAsync();
        var page = _server.Url.Replace("data.bin", "about.html");

        // As the extension's native host sends them to the engine.
        await _daemon.SendAsHostAsync("capture.batch_links", new { urls = new[] { page, _server.Url }, page_title = "Files", mode = "page" });

        await Until(() => vm.ActiveModal == "batchlinks");
        // A page batch checks only the links of file types the browser captures.
        Assert.Equal([_server.Url], vm.BatchLinks.Where(r => r.IsChecked).Select(r => r.Url));
        vm.ConfirmBatchLinksCommand.Execute(null);

        await UntilEngine(s => s.Downloads is [{ Url: var url }] && url == _server.Url);
        await Until(() => vm.ActiveModal != "batchlinks" && vm.Downloads.Count == 1);
    }
}
