namespace Alvavan.UI.ViewModels;

/// <summary>What the view models may ask of the main window.</summary>
public interface IWindowController
{
    /// <summary>Shows the window if hidden, restores it and brings it to the front.</summary>
    void ShowAndFocus();

    /// <summary>Closes the interface for good (the tray's Exit).</summary>
    void ExitUi();

    bool IsWindowVisible { get; }
}

/// <summary>The system's folder chooser.</summary>
public interface IFolderPicker
{
    /// <summary>The chosen folder, or null when the user cancelled.</summary>
    Task<string?> PickFolderAsync();
}

/// <summary>The system's save dialog, writing the given bytes to the chosen file.</summary>
public interface IFileSaver
{
    /// <summary>The path written, or null when the user cancelled.</summary>
    Task<string?> SaveAsync(string suggestedName, byte[] content);
}

/// <summary>The system's open dialog for a text file.</summary>
public interface ITextFileOpener
{
    /// <summary>The chosen file's path, or null when the user cancelled.</summary>
    Task<string?> PickTextFileAsync(string title);
}
