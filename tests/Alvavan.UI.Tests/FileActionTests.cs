/*
 * Checks what a user can do with a finished download: open it, show its properties, see it marked
 * missing after deletion, and rename it. It also covers adding an allowed folder from settings.
 * FinishAsync serves the file at full speed, waits for the engine to complete it, and returns the
 * full path from the engine's snapshot. Each test then connects a view model and acts through its
 * commands or through a dialog view model. RecordingLauncher records paths instead of opening
 * them, and PickingWindow answers the folder chooser with a fixed folder.
 */
using System.Globalization;
using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;

namespace Alvavan.UI.Tests;

/// <summary>What the user does with a finished download's file, against the engine stand-in.</summary>
[Collection(UiCultureCollection.Name)]
public sealed class FileActionTests : EngineViewModelTests
{
    /// <summary>Lets the engine finish the served file; its full path on disk.</summary>
    private async Task<string> FinishAsync()
    {
        _server.Slow = false;
        await AddAsync(hold: false);
        // The list pattern requires exactly one download, in completed state.
        await UntilEngine(s => s.Downloads is [{ Status: "completed" }]);
        var done = (await _daemon.Client().GetAppSnapshotAsync()).Downloads[0];
        // Built from the engine's own save folder and file name, so the tests compare against
        // where the engine actually wrote the file.
        return Path.Combine(done.SavePath, done.Filename);
    }

    [AvaloniaFact]
    public async Task Download_complete_open_hands_the_files_path_to_the_launcher_and_closes()
    {
        var file = await FinishAsync();
        var (vm, row) = await ConnectAsync();
        var launcher = new RecordingLauncher();
        // As App.OpenDownloadCompleteWindow builds it, with the test's launcher and pipe.
        var dialog = new DownloadCompleteViewModel(vm.Store, _daemon.Client(), new UiLogService(null),
            vm.UiSettingsStore, launcher, vm.T, vm.FlowDirection, row.Id);
        var closed = false;
        // Subscribed before the command runs, so a close raised during it is still seen.
        dialog.CloseRequested += () => closed = true;

        dialog.OpenCommand.Execute(null);

        await Until(() => closed);
        // Exactly one open, of the finished file's full path.
        Assert.Equal([file], launcher.Opened);
    }

    [AvaloniaFact]
    public async Task Properties_window_shows_the_finished_files_real_size_and_path()
    {
        var file = await FinishAsync();
        var (vm, row) = await ConnectAsync();
        FilePropertiesWindow? window = null;
        // As App.OpenPropertiesWindow answers the request.
        vm.PropertiesWindowRequested += () => (window = new FilePropertiesWindow { DataContext = vm }).Show();

        vm.ShowPropertiesCommand.Execute(row);
        // Non-null only if the request was raised while the command executed.
        Assert.NotNull(window);
        try
        {
            // Forces a layout pass so the visual tree searched below is built.
            window.UpdateLayout();
            // The exact byte count, in the interface language's digits.
            var size = UiCulture.Digits(new FileInfo(file).Length.ToString("N0", CultureInfo.InvariantCulture));
            // For a file of 1,048,576 bytes, some text block must contain "(1,048,576 " with the
            // digits converted to the interface language.
            Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.Contains($"({size} ") == true);
            // The path must appear whole in a text box.
            Assert.Contains(window.GetVisualDescendants().OfType<TextBox>(), t => t.Text == file);
        }
        finally
        {
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task Finished_file_deleted_from_disk_gets_the_missing_file_mark()
    {
        // The file is removed outside the engine, which still lists the download as completed.
        File.Delete(await FinishAsync());
        var (_, row) = await ConnectAsync();

        await Until(() => row.IsFileMissing);
    }

    [AvaloniaFact]
    public async Task Rename_confirm_renames_the_finished_file_on_disk()
    {
        var file = await FinishAsync();
        var (vm, row) = await ConnectAsync();

        vm.RenameSelectedCommand.Execute(row);
        Assert.Equal("rename", vm.ActiveModal);
        vm.RenameText = "renamed.bin";
        vm.ConfirmRenameCommand.Execute(null);

        // The row takes the new name, and on disk the new name exists in the same folder while the
        // old one is gone.
        await Until(() => row.Filename == "renamed.bin");
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(file)!, "renamed.bin")));
        Assert.False(File.Exists(file));
    }

    [AvaloniaFact]
    public async Task Add_folder_adds_the_picked_folder_to_the_engines_allowed_folders_and_lists_it()
    {
        // Made under the scratch home, so it is deleted with that home after the test.
        var folder = Directory.CreateDirectory(Path.Combine(_home, "Projects")).FullName;
        var vm = NewViewModel();
        // Attached before Start, so the add-folder command finds a chooser that answers with this
        // folder at once.
        vm.AttachWindow(new PickingWindow(folder));
        vm.Start();
        await Until(() => vm.Connection == ConnectionState.Connected);

        vm.OpenSettingsCommand.Execute(null);
        // The form's own load of the list answers first, as it does before a user can press Add.
        await Until(() => vm.SettingsFolders.Count > 0);
        vm.AddFolderCommand.Execute(null);

        // Checked both in the form's list and in the engine's list, so the form is not merely
        // showing a local addition.
        await Until(() => vm.SettingsFolders.Any(f => f.DisplayName == folder));
        Assert.Contains(await _daemon.Client().ListAllowedFoldersAsync(), f => f.DisplayName == folder);
    }

    private sealed class RecordingLauncher : IFileLauncher
    {
        public List<string> Opened { get; } = [];
        public bool CanLaunch => true;
        public bool CanOpenWith => false;
        public bool TryOpen(string path)
        {
            Opened.Add(path);
            return true;
        }
        public bool TryOpenWith(string path) => false;
    }

    /// <summary>The main window's part the settings' folder list uses: its folder chooser.</summary>
    private sealed class PickingWindow(string folder) : IWindowController, IFolderPicker
    {
        /// <summary>
        /// Show and exit do nothing; these tests use only the folder chooser.
        /// </summary>
        public bool IsWindowVisible => true;
        public void ShowAndFocus() { }
        public void ExitUi() { }
        public Task<string?> PickFolderAsync() => Task.FromResult<string?>(folder);
    }
}
