/*
 * Covers the shared utilities with about one test each. The areas are process runs, channel
 * fan-out, JSON settings files, config file lookup, graph ordering, Guid text forms,
 * reference-counted pooled buffers, mapping statuses to exceptions, type ids, sorting, rolling
 * buffers, a seeded generator, app data paths, random draws and native library loading. Tests that
 * touch the file system work in fresh temporary folders, and the app data test relies on the
 * config home that TestAppBuilder sets up for the run.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Threading.Channels;
using Dravario.Base;
using Dravario.Base.Utils;
using PhotonPixControl.Tests.App;

namespace PhotonPixControl.Tests.Base;

public class UtilityTests
{
    [Fact]
    public void CommandReturnsEveryOutputLine()
    {
        // Output is captured separately for each stream, and a nonzero exit code is returned
        // rather than thrown.
        var result = Command.Run("sh", "-c", "echo a; echo b; echo oops >&2; exit 3");

        Assert.Equal("a\nb\n", result.StdOut);
        Assert.Equal("oops\n", result.StdErr);
        Assert.Equal(3, result.ExitCode);

        // a program that reads its input to the end gets an empty one
        var counting = Command.RunAsync("sh", "-c", "wc -c");
        // The bounded Wait turns a child left waiting on its input into a test failure instead of
        // a hang.
        Assert.True(counting.Wait(10000));
        Assert.Equal("0", counting.Result.StdOut.Trim());
    }

    [Fact]
    public async Task ChannelBroadcastFansOutToSubscribers()
    {
        var broadcast = new ChannelBroadcast<int>();
        var first = Channel.CreateUnbounded<int>();
        var second = Channel.CreateUnbounded<int>();
        broadcast.Subscribe(first);
        broadcast.Subscribe(second);

        broadcast.Broadcast(1);
        // After unsubscribing, first misses the 2 but keeps the 1 it already had queued.
        broadcast.Unsubscribe(first);
        broadcast.Broadcast(2);

        Assert.Equal(1, await first.Reader.ReadAsync());
        Assert.False(first.Reader.TryRead(out _));
        Assert.Equal(1, await second.Reader.ReadAsync());
        Assert.Equal(2, await second.Reader.ReadAsync());
    }

    /// <summary>
    /// The settings are public fields rather than properties, so loading A back proves the store
    /// handles fields.
    /// </summary>
    private class Settings
    {
        public int A = 1;
        public string B = "b";
    }

    [Fact]
    public void JsonSettingsStoreSavesLoadsAndOverlays()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "sub", "settings.json");

        // Save creates the missing sub folder, and the second save replaces the first.
        JsonSettingsStore.Save(path, new Settings { A = 5, B = "x" });
        JsonSettingsStore.Save(path, new Settings { A = 6, B = "y" });
        Assert.Equal(6, JsonSettingsStore.LoadFromFile<Settings>(path)!.A);

        var target = new Settings();
        File.WriteAllText(path, "{\"A\": 9}");
        // Overlay sets only the keys present in the file, so A becomes 9 and B keeps its default.
        JsonSettingsStore.OverlayFromFile(path, target);
        Assert.Equal((9, "b"), (target.A, target.B));

        File.WriteAllText(path, "{not json");
        // Malformed JSON makes LoadFromFile return null, and OverlayFromFile leaves the target
        // untouched.
        Assert.Null(JsonSettingsStore.LoadFromFile<Settings>(path));
        JsonSettingsStore.OverlayFromFile(path, target);
        Assert.Equal(9, target.A);
    }

    [Fact]
    public void ConfigFileSearchLooksUpThroughParentsInPriorityOrder()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var deep = Path.Combine(root, "a", "b");
        Directory.CreateDirectory(deep);
        File.WriteAllText(Path.Combine(root, "second.json"), "");
        File.WriteAllText(Path.Combine(root, "a", "third.json"), "");

        // Directories are searched nearest first, each against every name. Deep has none of the
        // names and a has third.json, so third.json wins over second.json in root even though
        // second.json is listed earlier.
        Assert.Equal(Path.Combine(root, "a", "third.json"), ConfigFileSearch.Find(["first.json", "second.json", "third.json"], [deep], 4));
        Assert.Equal(Path.Combine(root, "second.json"), ConfigFileSearch.Find(["second.json"], [deep], 4));
        // A depth of 1 stops before root, where second.json lies.
        Assert.Null(ConfigFileSearch.Find(["second.json"], [deep], 1));
        Assert.Contains(Environment.CurrentDirectory, ConfigFileSearch.DefaultBaseDirectories());
    }

    [Fact]
    public void KahnSortsAndHuSchedulesLevels()
    {
        var edges = new[] { (1, 2), (1, 3), (2, 4), (3, 4) };

        // Each node comes after all of its predecessors, and a cycle yields an empty result.
        Assert.Equal(new[] { 1, 2, 3, 4 }, edges.KahnAlgorithm());
        Assert.Empty(new[] { (1, 2), (2, 1) }.KahnAlgorithm());

        // Each level holds at most two nodes whose predecessors all sit in earlier levels; Order()
        // sorts each level so the check does not depend on the order within it.
        var levels = edges.HuScheduler(2);
        Assert.Equal(new[] { new[] { 1 }, new[] { 2, 3 }, new[] { 4 } }, levels.Select(l => l.Order().ToArray()));
        // With one node allowed per level, the four nodes need four levels.
        Assert.Equal(4, edges.HuScheduler(1).Count);
    }

    [Fact]
    public void GuidEncodingsRoundTrip()
    {
        var guid = Guid.NewGuid();

        Assert.Equal(guid, guid.ToBase36().ToGuidFromBase36());
        Assert.Equal(guid, guid.ToBase64().ToGuidFromBase64());
        Assert.Equal(guid, guid.ToBase16().ToGuidFromBase16());
        // The hex form is 32 digits, with no separators.
        Assert.Equal(32, guid.ToBase16().Length);
    }

    [Fact]
    public void RentedListSharesItsArrayUntilTheLastReferenceIsDisposed()
    {
        var list = new RentedList<int>(3);
        list.Data[2] = 7;
        var copy = list.AddRef();

        // Disposing one reference empties that list while the array stays live for the other.
        list.Dispose();
        Assert.Empty(list);
        Assert.Equal(7, copy[2]);
        Assert.Equal(3, copy.Count);
        // A disposed list cannot hand out new references.
        Assert.Throws<ObjectDisposedException>(() => list.AddRef());
        copy.Dispose();
    }

    [Fact]
    public void RentedMemoryIsTrimmedAndGoesBackToItsPoolWithTheLastReference()
    {
        var pool = ArrayPool<byte>.Create();
        // The memory is trimmed to the 5 bytes asked for, though the pool may supply a longer
        // array.
        var memory = pool.RentMemory(5);
        var copy = memory.AddRef();
        var array = copy.Array;

        memory.Dispose();
        Assert.Equal(5, copy.Memory.Length);
        // While copy holds the array it is not back in the pool, so the pool hands out a different
        // one.
        Assert.NotSame(array, pool.Rent(5));
        copy.Dispose();
        // After the last reference is disposed, the same array comes back from the pool.
        Assert.Same(array, pool.Rent(5));
    }

    [Fact]
    public void StatusAndTypeIdConversions()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => Status.Throw(Status.OutOfRange("past {0}", 3)));
        Assert.Throws<FormatException>(() => Status.Throw(Status.InvalidFormat("bad")));
        Assert.ThrowsAny<Exception>(() => Status.Throw(Status.ResourceExhausted("full")));
        // Arguments fill the format placeholders, and with no arguments the braces stay literal.
        Assert.Equal("past 3", Status.OutOfRange("past {0}", 3).Message);
        Assert.Equal("{x}", Status.NotFound("{x}").Message);

        Assert.Equal(TypeId.Uint16, typeof(ushort).ToTypeId());
        Assert.Equal(typeof(double), TypeId.Float64.ToType());
        Assert.Equal(8, TypeId.Int64.Size());
        Assert.IsType<float[]>(TypeId.Single.CreateArray(2));
    }

    [Fact]
    public void ObservableCollectionSortReordersItsItems()
    {
        var collection = new ObservableCollection<int>([3, 1, 2]);
        collection.Sort((a, b) => a.CompareTo(b));
        Assert.Equal(new[] { 1, 2, 3 }, collection);

        // Duplicates sort as well, each value kept.
        collection = new ObservableCollection<int>([2, 1, 2, 1]);
        collection.Sort((a, b) => a.CompareTo(b));
        Assert.Equal(new[] { 1, 1, 2, 2 }, collection);
    }

    [Fact]
    public void ScalarRollingBufferKeepsTheLatestValuesOldestFirst()
    {
        var buffer = new ScalarRollingBuffer(3);
        // With capacity 3, pushing 1 to 4 drops the oldest value, 1.
        foreach (var v in new double[] { 1, 2, 3, 4 }) buffer.PushElement(v);
        Assert.Equal(new double[] { 2, 3, 4 }, buffer.RetrieveData());
    }

    [Fact]
    public void XorShift32FollowsTheShifts13_17_5()
    {
        // Starting from state 1: x ^= x << 13 gives 8193, x ^= x >> 17 leaves 8193, and x ^= x <<
        // 5 gives 8193 ^ 262176 = 270369.
        Assert.Equal(270369u, new XorShift32(1).Next());
    }

    [Fact]
    public void AppDataPathsCreatesTheAppsFolderInTheSettingsFolder()
    {
        // XDG_CONFIG_HOME is a temporary folder for the whole test run
        var path = AppDataPaths.ForApp("PhotonPixControl.Tests", "x.json");

        // The path is the config home, then Dravario, the app name and the file name, and ForApp
        // also creates the folder.
        Assert.Equal(Path.Combine(TestAppBuilder.ConfigHome, "Dravario", "PhotonPixControl.Tests", "x.json"), path);
        Assert.True(Directory.Exists(Path.GetDirectoryName(path)));
    }

    [Fact]
    public void RandomExtensionsDrawWithTheRequestedMeans()
    {
        // The fixed seed keeps both averages reproducible.
        var seeded = new Random(1);
        // NextExponential(4) averages 1/4, so its argument is a rate, and 20000 draws keep the
        // average within 0.01 of it.
        Assert.InRange(Enumerable.Range(0, 20000).Average(_ => seeded.NextExponential(4)), 0.24, 0.26);
        Assert.InRange(Enumerable.Range(0, 20000).Average(_ => seeded.NextGaussian(5, 2)), 4.95, 5.05);
    }

    [Fact]
    public void DynamicNativeLibraryFindsALibraryBesideTheProgram()
    {
        // The library is found by name beside the test program and must export fs_chmod.
        using var library = new DynamicNativeLibrary("Dravario.Base.Native.dll");
        Assert.NotEqual(nint.Zero, library.LoadFunction("fs_chmod"));
        Assert.ThrowsAny<Exception>(() => library.LoadFunction<Action>("no_such_export"));

        var missing = Assert.Throws<DllNotFoundException>(() => new DynamicNativeLibrary("no-such-library"));
        // The message names the lib-prefixed .so file name that was looked for.
        Assert.Contains("libno-such-library.so", missing.Message);
    }
}
