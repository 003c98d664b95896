using System.Runtime.InteropServices;

namespace PhotonPixControl.Tests.Ftdi;

/// <summary>
/// A fresh folder of board files for the FTDI stand-in (stubs/ftdi). The stand-in reads
/// FTDI_STUB_DIR with the C library's getenv, so it is set there, not in .NET's own copy.
/// </summary>
internal sealed class StubBoards
{
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    public string Folder { get; } = Directory.CreateTempSubdirectory("boards").FullName;

    public StubBoards() => SetEnv("FTDI_STUB_DIR", Folder, 1);

    public void Plug(string name, string text = "") => File.WriteAllText(Path.Combine(Folder, name), text);

    public void Unplug(string name) => File.Delete(Path.Combine(Folder, name));

    /// <summary>
    /// What reached the board: high_voltage, zero_cross, threshold and photocathode.
    /// </summary>
    public Dictionary<string, int> State(string name)
    {
        var path = Path.Combine(Folder, name + ".state");
        return !File.Exists(path) ? [] : File.ReadAllLines(path)
            .Select(line => line.Split(' '))
            .ToDictionary(parts => parts[0], parts => int.Parse(parts[1]));
    }
}

/// <summary>
/// Every test that uses the stand-in's boards runs in this collection, one at a time.
/// </summary>
[CollectionDefinition("FTDI stand-in", DisableParallelization = true)]
public class StubCollection;
