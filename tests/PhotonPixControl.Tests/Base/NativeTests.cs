/*
 * Runs the native-backed parts end to end on real temporary files. It covers writing and reading
 * D7 files, opening damaged ones, reading D7 data through linked Forky bots, least-squares and
 * robust fits, matrix products, 2D transforms, and the file-mode and removal helpers. WriteSample
 * builds the D7 file that several tests reopen or damage. Each test works in its own folder from
 * Directory.CreateTempSubdirectory, so the tests do not collide.
 */
using Dravario.Base.D7;
using Dravario.Base.D7.Bots;
using Dravario.Base.Forky;
using Dravario.Base.LinearAlgebra;
using Dravario.Base.Utils;

namespace PhotonPixControl.Tests.Base;

/// <summary>
/// The jobs that run through Dravario.Base.Native: D7 files, linear algebra and Filesystem.
/// </summary>
public class NativeTests
{
    /// <summary>
    /// Builds three datasets with different item shapes: ints with scalar items, vectors with 3
    /// floats per item and images with 2 × 2 ushorts per item. Appends count whole items, so 6
    /// floats make 2 vectors and 4 ushorts make one image. Setting gain twice keeps only the later
    /// value.
    /// </summary>
    private static string WriteSample(string dir)
    {
        var path = Path.Combine(dir, "sample.d7");
        using var writer = new D7FileWriter(path);
        writer.Create<int>("ints");
        writer.Create<float>("vectors", 3);
        writer.Create<ushort>("images", 2, 2);
        writer.Append("ints", new[] { 1, 2, 3 });
        writer.Append("ints", new[] { 4, 5 });
        writer.Append("vectors", new float[] { 1, 2, 3, 4, 5, 6 });
        writer.Append("images", new ushort[] { 1, 2, 3, 4 });
        writer.SetAttribute("gain", "1");
        writer.SetAttribute("gain", "2 µV");
        writer.SetAttribute("name", "run");
        // Items add up across appends: 3 + 2 = 5.
        Assert.Equal(5, writer.Datasets["ints"].Items);
        return path;
    }

    [Fact]
    public void D7FileWriterAndReaderRoundTrip()
    {
        var path = WriteSample(Directory.CreateTempSubdirectory().FullName);
        using var reader = new D7FileReader(path);

        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, (int[])reader.Read("ints", 0, 5));
        // Read takes a start item and an item count, so start 2 with count 2 gives the third and
        // fourth values.
        Assert.Equal(new[] { 3, 4 }, (int[])reader.Read("ints", 2, 2));
        Assert.Equal(new float[] { 4, 5, 6 }, (float[])reader.Read("vectors", 1, 1));
        Assert.Equal(new ushort[] { 1, 2, 3, 4 }, (ushort[])reader.Read("images", 0, 1));
        // Dims lead with the item count, followed by the shape of one item.
        Assert.Equal(new long[] { 2, 3 }, reader.Datasets["vectors"].Dims);
        Assert.Equal(new long[] { 1, 2, 2 }, reader.Datasets["images"].Dims);
        Assert.Equal(typeof(ushort), reader.Datasets["images"].Type);
        Assert.Equal(new Dictionary<string, string> { ["gain"] = "2 µV", ["name"] = "run" }, reader.Attributes);
        // The read asks for items 4 and 5 but only index 4 exists, so it throws rather than
        // returning a short array.
        Assert.Throws<ArgumentOutOfRangeException>(() => reader.Read("ints", 4, 2));
    }

    [Fact]
    public void FlushMakesDataReadableWhileTheWriterStaysOpen()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "open.d7");
        using var writer = new D7FileWriter(path);
        writer.Create<long>("tags");
        writer.Append("tags", new long[] { 7, 8 });
        // Flush lets a second reader see the appended tags while the writer stays open until the
        // end of the test.
        writer.Flush();

        using var reader = new D7FileReader(path);
        Assert.Equal(new long[] { 7, 8 }, reader.ReadT<long>("tags", 0, 2));
    }

    [Fact]
    public void AFileCutShortOpensThroughTheRecoveryFallback()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = WriteSample(dir);
        // a writer that stopped in the middle of its next record
        File.AppendAllBytes(path, new byte[] { (byte)'A', 40, 0, 0 });

        // The reader opens despite the partial trailing record, and everything before that record
        // stays readable.
        using var reader = new D7FileReader(path);
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, (int[])reader.Read("ints", 0, 5));

        // A missing file gives nothing to recover and still throws.
        Assert.ThrowsAny<Exception>(() => new D7FileReader(Path.Combine(dir, "missing.d7")));
    }

    [Fact]
    public void ADatasetRecordWithAnUnknownTypeIsDamageLikeAnyOther()
    {
        var path = WriteSample(Directory.CreateTempSubdirectory().FullName);
        var bytes = File.ReadAllBytes(path);
        // the type id heads the "images" record: type, width and height, then the name
        bytes[bytes.AsSpan().IndexOf("images"u8) - 12] = 99;
        File.WriteAllBytes(path, bytes);

        // Opening does not throw; the damaged record ends what can be recovered.
        using var reader = new D7FileReader(path);

        // recovered up to the damaged record, which precedes every append
        Assert.Equal(new[] { "ints", "vectors" }, reader.Datasets.Keys.Order());
    }

    [Fact]
    public async Task D7OpenBotFeedsD7ReadBot()
    {
        var path = WriteSample(Directory.CreateTempSubdirectory().FullName);
        using var open = new D7OpenBot();
        var read = new D7ReadBot<int>();
        var fileName = new ForkyVar<string>();
        var offset = new ForkyVar<long>();
        var items = new ForkyVar<int>();
        var dataset = new ForkyVar<string>();
        // Linking ties each variable to a bot input and open.FileReader to read.FileReader, which
        // is how the opened file reaches the read bot.
        fileName.Link(open.FileNameRef);
        open.FileReader.Link(read.FileReader);
        offset.Link(read.Offset);
        items.Link(read.Items);
        dataset.Link(read.DatasetName);
        fileName.Value = path;
        offset.Value = 3;
        // Offset 3 with 10 items asks for more than the five ints hold. The bot returns the two
        // that are left, 4 and 5, whereas D7FileReader.Read throws when asked for too many.
        items.Value = 10;
        dataset.Value = "ints";

        await new ForkyGraph(read, open).Execute();

        Assert.Equal(new[] { 4, 5 }, read.Data.Value.ToArray());
        // Besides the reader, the open bot exposes the file's attributes, with the later gain
        // value.
        Assert.Equal("2 µV", open.D7Attributes["gain"]);
    }

    [Fact]
    public void PolynomialFitsExactlyThroughVandermondeAndQR()
    {
        double[] x = [0, 1, 2, 3, 4];
        var b = Matrix.New(5, 1);
        // Matrix.New takes rows and then columns, while the indexer takes column and then row. So
        // b[0, i] fills row i of the single column with 1 + 2x + 3x².
        for (int i = 0; i < 5; i++) b[0, i] = 1 + 2 * x[i] + 3 * x[i] * x[i];

        // With true, the columns are 1, x and x², so the exact solution is 1, 2, 3.
        var coefficients = x.Vandermonde(2, true).SolveQR(b);

        Assert.Equal(3, coefficients.Rows());
        for (int i = 0; i < 3; i++) Assert.Equal(i + 1.0, coefficients[0, i], 9);

        // Without true, the columns follow the Chebyshev polynomials: column 2 is 2x² - 1, which
        // gives -1, 1, 7, 17 and 31 for x = 0 to 4.
        var chebyshev = x.Vandermonde(2);
        Assert.Equal(new[] { -1.0, 1, 7, 17, 31 }, Enumerable.Range(0, 5).Select(i => chebyshev[2, i]));
    }

    [Fact]
    public void RobustFitKeepsToTheLineDespiteAnOutlier()
    {
        double[] x = Enumerable.Range(0, 10).Select(i => (double)i).ToArray();
        var b = Matrix.New(10, 1);
        for (int i = 0; i < 10; i++) b[0, i] = 1 + 2 * x[i];
        // x = 5 should give 11, so 100 is the single outlier.
        b[0, 5] = 100;
        var a = x.Vandermonde(1, true);

        var plain = a.SolveQR(b);
        var robust = a.SolveRobust(b);
        var huber = a.SolveRobust(b, WeightFuntion.Huber);

        // Plain least squares lets the outlier pull the intercept more than 1 away from its true
        // value of 1.
        Assert.True(Math.Abs(plain[0, 0] - 1) > 1);
        Assert.Equal(1.0, robust[0, 0], 6);
        Assert.Equal(2.0, robust[0, 1], 6);
        // The Huber weighting is held only to the slope rounded to one decimal.
        Assert.Equal(2.0, huber[0, 1], 1);
    }

    [Fact]
    public void DotAndTransform2D()
    {
        var a = Matrix.New(2, 2);
        // With [column, row] indexing, a is [[1, 2], [3, 4]] and b is the column (5, 6).
        a[0, 0] = 1; a[1, 0] = 2; a[0, 1] = 3; a[1, 1] = 4;
        var b = Matrix.New(2, 1);
        b[0, 0] = 5; b[0, 1] = 6;

        // The row sums are 1 × 5 + 2 × 6 = 17 and 3 × 5 + 4 × 6 = 39.
        var c = a.Dot(b);

        Assert.Equal((2, 1), (c.Rows(), c.Cols()));
        Assert.Equal(new[] { 17.0, 39.0 }, new[] { c[0, 0], c[0, 1] });
        // A 2 × 1 matrix times a 2 × 1 matrix has mismatched inner sizes.
        Assert.Throws<ArgumentException>(() => b.Dot(b));

        // Mapping (1, 0) gives 1 × 2 + 10 = 12, so the scale acts on the point before the move;
        // the other order would give 22.
        var (mx, my) = new Transform2D().Move(10, 0).Scale(2).Map(1, 0);
        Assert.Equal((12.0, 0.0), (mx, my));
        // Rotate takes degrees and turns counterclockwise, so (1, 0) goes to (0, 1).
        var (rx, ry) = new Transform2D().Rotate(90).Map(1, 0);
        Assert.Equal(0, rx, 9);
        Assert.Equal(1, ry, 9);
    }

    [Fact]
    public void FilesystemStatChmodAndRemoveAll()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(dir, "f.txt");
        File.WriteAllText(file, "hello");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "sub", "g.txt"), "");
        // The link sits in a second temporary folder, outside the tree that is removed later.
        var link = Path.Combine(Directory.CreateTempSubdirectory().FullName, "link");
        File.CreateSymbolicLink(link, file);

        // Modes are written in hex here, and Stat reads back the same number.
        Filesystem.Setmod(file, 0x640);
        var stat = Filesystem.Stat(file);
        Assert.True(stat.IsRegularFile);
        Assert.Equal(5, stat.Size);
        Assert.Equal(0x640, stat.Mode);
        Assert.True(Math.Abs((stat.Modified - File.GetLastWriteTimeUtc(file)).TotalSeconds) < 1);
        // Stat reports on the link itself, not on the file it points to.
        Assert.True(Filesystem.Stat(link).IsSymlink);
        Assert.True(Filesystem.Stat(dir).IsDirectory);

        // Chmod adds the first mask, removes the second and returns the old mode: 0x640 + 0x002 -
        // 0x040 = 0x602.
        Assert.Equal(0x640, Filesystem.Chmod(file, 0x002, -0x040));
        Assert.Equal(0x602, Filesystem.Stat(file).Mode);

        // ChmodR adds 0x001 to every entry under dir, so 0x602 becomes 0x603 and the nested g.txt
        // gets the bit too.
        Filesystem.ChmodR(dir, 0x001);
        Assert.Equal(0x603, Filesystem.Stat(file).Mode);
        Assert.Equal(1, Filesystem.Stat(Path.Combine(dir, "sub", "g.txt")).Mode & 0x001);

        Filesystem.RemoveAll(dir);
        Assert.False(Directory.Exists(dir));
        // Once the file is gone, Stat throws.
        Assert.ThrowsAny<Exception>(() => Filesystem.Stat(file));
    }

    [Fact]
    public void RemoveAllLeavesWhatALinkInTheTreePointsTo()
    {
        var outside = Path.Combine(Directory.CreateTempSubdirectory().FullName, "kept.txt");
        File.WriteAllText(outside, "");
        Filesystem.Setmod(outside, 0x600);
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.CreateSymbolicLink(Path.Combine(dir, "link"), outside);
        File.CreateSymbolicLink(Path.Combine(dir, "dangling"), Path.Combine(dir, "gone"));
        // This is a directory link to the folder that holds kept.txt, and RemoveAll must not
        // descend through it.
        Directory.CreateSymbolicLink(Path.Combine(dir, "folder"), Path.GetDirectoryName(outside)!);

        Filesystem.RemoveAll(dir);

        Assert.False(Directory.Exists(dir));
        // The target still exists with its mode unchanged, so RemoveAll followed neither the file
        // link nor the folder link.
        Assert.Equal(0x600, Filesystem.Stat(outside).Mode);
    }
}
