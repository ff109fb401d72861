// Stands in for the real download engine (pdmd), which this repository does not hold.
using Alvavan.Pdmd;
using Alvavan.UI.Services;

// The update's self-check wants the bare version of the set it ships in, as the first line.
if (args.Contains("--version"))
{
    Console.WriteLine(AppVersion.Canonical);
    return 0;
}

// The pipe: --pipe NAME, else PDMD_PIPE, else the UI's own pipe name.
var at = Array.IndexOf(args, "--pipe");
var pipeName = at >= 0 && at + 1 < args.Length ? args[at + 1]
    : Environment.GetEnvironmentVariable("PDMD_PIPE") is { Length: > 0 } fromEnv ? fromEnv
    : LocalEndpoints.PipeName;
var saveDir = Environment.GetEnvironmentVariable("PDMD_SAVE_DIR") is { Length: > 0 } dir
    ? Path.GetFullPath(dir)
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

// The engine on the UI's pipe holds pdmd.lock in the runtime folder (FileShare.None is an
// exclusive lock) with its pid in it, so a second one stops here and updates can find it.
FileStream? lockFile = null;
if (pipeName == LocalEndpoints.PipeName)
{
    try
    {
        lockFile = new FileStream(Path.Combine(LocalEndpoints.RuntimeDir(), "pdmd.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        lockFile.SetLength(0);
        var pid = System.Text.Encoding.ASCII.GetBytes(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        lockFile.Write(pid);
        lockFile.Flush();
    }
    catch (IOException)
    {
        Console.Error.WriteLine("pdmd: another engine is already running");
        return 1;
    }
}

var engine = new Engine(saveDir);
Console.WriteLine($"pdmd stand-in: pipe {pipeName}, saving to {saveDir}");
await new PipeServer(engine).RunAsync(pipeName);
GC.KeepAlive(lockFile);
return 0;
