/*
 * These tests run the built metadata reader as a separate process and check the tab-separated rows
 * it writes. Each test builds a TIFF, JPEG or XMP file in its own temporary folder. `Read`
 * base64-encodes the input and output paths, runs the program through `Run`, requires exit code 0,
 * and splits the output into rows. The tests then assert exact rows of the form source, tab, path,
 * tab, value, including Status rows for failures. The command-line test calls `Run` directly so it
 * can check nonzero exit codes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

/// <summary>Runs the built program as its users do: two base64 paths, under Mono where the OS is
/// not Windows.</summary>
public sealed class WindowsMetadataReaderTests : IDisposable {
    /// <summary>
    /// `First` throws if the test assembly carries no `ReaderExe` metadata entry, so every test
    /// fails before any process starts.
    /// </summary>
    static readonly string Exe = typeof(WindowsMetadataReaderTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(attribute => attribute.Key == "ReaderExe").Value;
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty folder and file
    /// names never clash between tests.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The recursive delete also removes the sidecars and `.tsv` outputs that the tests leave
    /// behind.
    /// </summary>
    public void Dispose() { Directory.Delete(folder, true); }

    static string Base64(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

    static int Run(params string[] args) {
        // Only standard error is redirected. On other systems `mono` is started with the
        // executable as its first argument.
        ProcessStartInfo start = new ProcessStartInfo(OperatingSystem.IsWindows() ? Exe : "mono") { RedirectStandardError = true };
        if (!OperatingSystem.IsWindows()) start.ArgumentList.Add(Exe);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using (Process process = Process.Start(start)) {
            // Standard error is drained before `WaitForExit`, so a child that writes a lot cannot
            // block on a full pipe while the test waits for it.
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>Writes the original (none when null), reads it, and returns the output's rows.</summary>
    string[] Read(string name, byte[] original) {
        string path = Path.Combine(folder, name);
        // A null original leaves the path absent, which lets tests cover sidecar-only and
        // missing-file cases.
        if (original != null) File.WriteAllBytes(path, original);
        string output = Path.Combine(folder, name + ".tsv");
        Assert.Equal(0, Run(Base64(path), Base64(output)));
        // Splitting on `\n` alone means a trailing newline yields a final empty entry, which no
        // assertion looks for.
        return File.ReadAllText(output, Encoding.UTF8).Split('\n');
    }

    void Sidecar(string name, string text) { File.WriteAllText(Path.Combine(folder, name), text); }

    /// <summary>
    /// The root element declares the `dc` and `xmp` prefixes, so test descriptions can use them
    /// without declaring them again.
    /// </summary>
    static string Packet(string descriptions) {
        return "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\" " +
            "xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\">" + descriptions + "</rdf:RDF></x:xmpmeta>";
    }

    static byte[] Jpeg(params byte[][] app1Payloads) {
        List<byte> bytes = new List<byte> { 0xFF, 0xD8 };
        foreach (byte[] payload in app1Payloads) {
            // The two-byte big-endian segment length counts itself as well as the payload. A
            // 100-byte payload is written as 0x00, 0x66 (102).
            bytes.AddRange(new byte[] { 0xFF, 0xE1, (byte)((payload.Length + 2) >> 8), (byte)(payload.Length + 2) });
            bytes.AddRange(payload);
        }
        bytes.AddRange(new byte[] { 0xFF, 0xD9 });
        return bytes.ToArray();
    }

    [Fact]
    public void TiffOriginalGivesDirectoryExifAndGpsRows() {
        // Directories are added child first, because a parent entry stores the offset that `Add`
        // returned for the child.
        TiffWriter tiff = new TiffWriter(true);
        int exif = tiff.Add(0, (33434, 5, tiff.U32(1, 250)));
        int gps = tiff.Add(0, (1, 2, TiffWriter.Ascii("N")), (2, 5, tiff.U32(48, 1, 30, 1, 0, 1)), (3, 2, TiffWriter.Ascii("E")), (4, 5, tiff.U32(2, 1, 15, 1, 0, 1)));
        int second = tiff.Add(0, (256, 4, tiff.U32(160)));
        // Passing `second` as the first argument links it after this directory, and its rows are
        // expected under the `Image 2 /` prefix.
        int first = tiff.Add(second, (271, 2, TiffWriter.Ascii("Canon")), (34665, 4, tiff.U32(exif)), (34853, 4, tiff.U32(gps)));

        string[] rows = Read("photo.tif", tiff.ToArray(first));

        Assert.Contains("Original\tTIFF / Make\tCanon", rows);
        Assert.Contains("Original\tExif / ExposureTime\t1/250", rows);
        Assert.Contains("Original\tGPS / Latitude\t48/1, 30/1, 0/1", rows);
        // The decimal value comes from degrees, minutes and seconds. Latitude is 48 + 30/60 =
        // 48.5, and longitude is 2 + 15/60 = 2.25.
        Assert.Contains("Original\tGPS coordinates\t48.50000000, 2.25000000", rows);
        Assert.Contains("Original\tImage 2 / TIFF / ImageWidth\t160", rows);
        // A readable original with no sidecar must produce no Status row at all.
        Assert.DoesNotContain(rows, row => row.StartsWith("Status"));
    }

    [Fact]
    public void JpegOriginalGivesExifAndEmbeddedXmpRows() {
        TiffWriter tiff = new TiffWriter(false);
        int exif = tiff.Add(0, (33434, 5, tiff.U32(1, 60)));
        int first = tiff.Add(0, (271, 2, TiffWriter.Ascii("NIKON")), (34665, 4, tiff.U32(exif)));
        string xmp = "http://ns.adobe.com/xap/1.0/\0" + Packet("<rdf:Description><dc:creator><rdf:Seq><rdf:li>Ann</rdf:li></rdf:Seq></dc:creator></rdf:Description>");

        // The Exif payload is `Exif\0\0` followed by a TIFF block. The XMP payload is the
        // namespace string and a NUL followed by the packet. Both go into separate APP1 segments.
        string[] rows = Read("photo.jpg", Jpeg(Encoding.ASCII.GetBytes("Exif\0\0").Concat(tiff.ToArray(first)).ToArray(), Encoding.UTF8.GetBytes(xmp)));

        Assert.Contains("Original\tTIFF / Make\tNIKON", rows);
        Assert.Contains("Original\tExif / ExposureTime\t1/60", rows);
        // Embedded XMP rows carry the `Metadata tags /` prefix and still report `Original` as
        // their source.
        Assert.Contains("Original\tMetadata tags / dc:creator[0]\tAnn", rows);
    }

    [Fact]
    public void MakerNotesGiveShutterCounts() {
        TiffWriter nikonNote = new TiffWriter(false);
        byte[] nikon = Encoding.ASCII.GetBytes("Nikon\0\u0002\u0010\0\0").Concat(nikonNote.ToArray(nikonNote.Add(0, (167, 4, nikonNote.U32(4321))))).ToArray();
        TiffWriter nef = new TiffWriter(true);
        int nikonExif = nef.Add(0, (37500, 7, nikon));
        Assert.Contains("Original\tMakerNikon / ShutterCount\t4321", Read("photo.nef", nef.ToArray(nef.Add(0, (34665, 4, nef.U32(nikonExif))))));

        // The count 12345 is stored low byte first at +58 of tag 0x9050, each byte cubed modulo 249.
        byte[] sample = new byte[64];
        // For example, 12345 is 0x3039. Its low byte 57 cubes to 185193, which is 186 modulo 249.
        // The next byte 48 gives 110592, which is 36. The top byte 0 stays 0.
        for (int index = 0; index < 3; index++) { int value = (12345 >> (8 * index)) & 255; sample[58 + index] = (byte)(value * value * value % 249); }
        TiffWriter arw = new TiffWriter(true);
        // The maker note is the Exif directory's only larger value, so it follows that one-entry directory.
        byte[] sony = arw.Directory(arw.Length + 2 + 12 + 4, 0, (0x9050, 7, sample));
        int sonyExif = arw.Add(0, (37500, 7, sony));
        int root = arw.Add(0, (272, 2, TiffWriter.Ascii("ILCE-7RM5")), (34665, 4, arw.U32(sonyExif)));
        Assert.Contains("Original\tMakerSony / ShutterCount\t12345", Read("photo.arw", arw.ToArray(root)));
    }

    [Fact]
    public void SidecarBesideTheOriginalIsRead() {
        Sidecar("photo.xmp", Packet("<rdf:Description xmp:Rating=\"5\"/>"));
        // The original is never written, yet the sidecar rows must still appear, and the sidecar's
        // own path is reported as a row.
        string[] rows = Read("photo.jpg", null);
        Assert.Contains("XMP sidecar\txmp:Rating\t5", rows);
        Assert.Contains("XMP sidecar\tFile / Path\t" + Path.Combine(folder, "photo.xmp"), rows);

        Sidecar("upper.XMP", Packet("<rdf:Description xmp:Rating=\"2\"/>"));
        // The sidecar's extension is upper case here, so it must be found regardless of the
        // extension's case.
        Assert.Contains("XMP sidecar\txmp:Rating\t2", Read("upper.jpg", null));

        Sidecar("broken.xmp", "<x:xmpmeta>");
        // An unclosed root element yields a Status row, and the run still exits 0.
        Assert.Contains("Status\tXMP sidecar\tWindows could not read the XMP sidecar.", Read("broken.jpg", null));
    }

    [Fact]
    public void UnreadableOriginalsGiveAStatusRow() {
        Assert.Contains("Status\tOriginal\tThe original is offline or unreadable.", Read("missing.jpg", null));
        // A missing file and a present file that holds no image produce different Status messages.
        Assert.Contains("Status\tOriginal\tWindows could not decode image metadata for this file.", Read("text.jpg", Encoding.ASCII.GetBytes("not an image")));
    }

    [Fact]
    public void CommandLineErrorsGiveTheirExitCodes() {
        // With only one argument the run must exit 64.
        Assert.Equal(64, Run(Base64(Path.Combine(folder, "photo.jpg"))));

        string existing = Path.Combine(folder, "existing.tsv");
        File.WriteAllText(existing, "kept");
        Assert.Equal(74, Run(Base64(Path.Combine(folder, "photo.jpg")), Base64(existing)));
        // An existing output file makes the run exit 74 and is left unchanged.
        Assert.Equal("kept", File.ReadAllText(existing));

        // An input argument that is not valid base64 also exits 74.
        Assert.Equal(74, Run("not base64!", Base64(Path.Combine(folder, "new.tsv"))));
    }

    [Fact]
    public void ValuesAreDisplayedByTheirType() {
        TiffWriter tiff = new TiffWriter(false);
        int exif = tiff.Add(0,
            (37380, 10, tiff.U32(-1, 3)),
            (37379, 11, Enumerable.Reverse(BitConverter.GetBytes(0.1f)).ToArray()),
            (37382, 12, Enumerable.Reverse(BitConverter.GetBytes(-2.25)).ToArray()),
            (37510, 7, new byte[10]),
            (36864, 7, Encoding.ASCII.GetBytes("0231")));
        int first = tiff.Add(0,
            (271, 2, TiffWriter.Ascii("Café")),
            (272, 2, new byte[] { 0x43, 0x61, 0x66, 0xE9, 0 }),
            (40091, 1, Encoding.Unicode.GetBytes("Title\0")),
            (34665, 4, tiff.U32(exif)));

        string[] rows = Read("values.tif", tiff.ToArray(first));

        // A signed rational shows its sign in the numerator, so the stored pair (-1, 3) is
        // displayed as -1/3.
        Assert.Contains("Original\tExif / ExposureBiasValue\t-1/3", rows);
        Assert.Contains("Original\tExif / BrightnessValue\t0.1", rows);
        Assert.Contains("Original\tExif / SubjectDistance\t-2.25", rows);
        // Undefined-type data that is not printable is summarised by its byte count instead of
        // being printed. Printable data, such as `0231`, is shown as text.
        Assert.Contains("Original\tExif / UserComment\t<10 bytes of binary data>", rows);
        Assert.Contains("Original\tExif / ExifVersion\t0231", rows);
        Assert.Contains("Original\tTIFF / Make\tCafé", rows);
        Assert.Contains("Original\tTIFF / Model\tCafé", rows);
        Assert.Contains("Original\tTIFF / XPTitle\tTitle", rows);
    }

    [Fact]
    public void CoordinatesAreSignedAndBounded() {
        TiffWriter tiff = new TiffWriter(true);
        int south = tiff.Add(0, (1, 2, TiffWriter.Ascii("S")), (2, 5, tiff.U32(33, 1, 52, 1, 30, 1)), (3, 2, TiffWriter.Ascii("W")), (4, 5, tiff.U32(70, 1, 30, 1, 0, 1)));
        int beyond = tiff.Add(0, (1, 2, TiffWriter.Ascii("N")), (2, 5, tiff.U32(91, 1, 0, 1, 0, 1)), (3, 2, TiffWriter.Ascii("E")), (4, 5, tiff.U32(1, 1, 0, 1, 0, 1)));
        int second = tiff.Add(0, (34853, 4, tiff.U32(beyond)));
        int first = tiff.Add(second, (34853, 4, tiff.U32(south)));

        string[] rows = Read("gps.tif", tiff.ToArray(first));

        // Southern and western references make the values negative. The latitude is 33 + 52/60 +
        // 30/3600 = 33.875.
        Assert.Contains("Original\tGPS coordinates\t-33.87500000, -70.50000000", rows);
        Assert.Contains("Original\tImage 2 / GPS / Latitude\t91/1, 0/1, 0/1", rows);
        // A latitude of 91 degrees is still listed as raw rationals, but no coordinates row is
        // produced for it.
        Assert.DoesNotContain(rows, row => row.StartsWith("Original\tImage 2 / GPS coordinates"));
    }

    [Fact]
    public void XmpPathsNameItemsAlternativesRepeatsAndAttributes() {
        Sidecar("paths.xmp", Packet("<rdf:Description xmp:Rating=\"3\">" +
            "<dc:subject><rdf:Bag><rdf:li>one</rdf:li><rdf:li>two</rdf:li></rdf:Bag></dc:subject>" +
            "<dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">Title</rdf:li></rdf:Alt></dc:title>" +
            "<dc:source>first</dc:source><dc:source>second</dc:source>" +
            "<dc:coverage><rdf:Description dc:type=\"map\"/></dc:coverage>" +
            "<dc:relation rdf:resource=\"urn:example\"/></rdf:Description>"));

        string[] rows = Read("paths.jpg", null);

        Assert.Contains("XMP sidecar\txmp:Rating\t3", rows);
        Assert.Contains("XMP sidecar\tdc:subject[0]\tone", rows);
        Assert.Contains("XMP sidecar\tdc:subject[1]\ttwo", rows);
        // Bag items are indexed from 0, and Alt items are keyed by their `xml:lang`. The second
        // repeat of a property gets `[1]` while the first stays bare.
        Assert.Contains("XMP sidecar\tdc:title[x-default]\tTitle", rows);
        Assert.Contains("XMP sidecar\tdc:source\tfirst", rows);
        Assert.Contains("XMP sidecar\tdc:source[1]\tsecond", rows);
        // Attributes of a nested Description are joined to the parent path with ` / `, and
        // `rdf:resource` supplies the value for `dc:relation`.
        Assert.Contains("XMP sidecar\tdc:coverage / dc:type\tmap", rows);
        Assert.Contains("XMP sidecar\tdc:relation\turn:example", rows);
    }

    [Fact]
    public void OutputEscapesValuesAndWritesEachRowOnce() {
        TiffWriter tiff = new TiffWriter(true);
        Sidecar("escape.xmp", Packet("<rdf:Description dc:format=\"x\"><dc:description>50%&#9;off&#13;&#10;now</dc:description></rdf:Description>" +
            "<rdf:Description dc:format=\"x\"/>"));

        string[] rows = Read("escape.tif", tiff.ToArray(tiff.Add(0, (315, 2, TiffWriter.Ascii("A\0B\\0")))));

        // NUL, percent, tab, CR and LF are percent-encoded. A literal backslash followed by 0
        // passes through unchanged.
        Assert.Contains("Original\tTIFF / Artist\tA%00B\\0", rows);
        Assert.Contains("XMP sidecar\tdc:description\t50%25%09off%0D%0Anow", rows);
        // Two descriptions carrying the same attribute and value still produce exactly one row.
        Assert.Single(rows, row => row == "XMP sidecar\tdc:format\tx");
    }
}
