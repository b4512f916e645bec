/*
 * Reads metadata from one image file and writes it as tab-separated "source, field, value" rows to
 * a new output file. Main decodes both paths from Base64 UTF-8 arguments and builds one emit
 * callback that escapes each part, skips blank values and drops repeated rows. ReadOriginal and
 * then ReadSidecar both report through that callback. The original yields its size, tags from
 * TiffMetadata and the WIC decoder's frames and metadata tree. Embedded or sidecar XMP is
 * flattened by TryReadXmp and ReportXmp into slash-separated field paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;

internal static class WindowsMetadataReader {
    /// <summary>
    /// Strict UTF-8 writes no byte order mark and throws on invalid bytes, so a bad argument ends
    /// in exit code 74 instead of a mangled path.
    /// </summary>
    static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    const string RdfUri = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";

    [STAThread]
    static int Main(string[] args) {
        // Exit code 64 is returned for a wrong argument count, before any file is touched.
        if (args.Length != 2) return 64;
        try {
            string originalPath = Utf8.GetString(Convert.FromBase64String(args[0]));
            string outputPath = Utf8.GetString(Convert.FromBase64String(args[1]));
            // CreateNew throws if the output already exists; the catch below turns that into exit
            // code 74, so an existing file is never overwritten.
            using (FileStream output = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (StreamWriter writer = new StreamWriter(output, Utf8) { NewLine = "\n" }) {
                HashSet<string> emitted = new HashSet<string>(StringComparer.Ordinal);
                // Deduplication works on the escaped row, so the same tag reached twice (for
                // example through WIC and through nested XMP) is written once.
                Action<string, string, string> emit = (source, field, value) => {
                    if (string.IsNullOrWhiteSpace(value)) return;
                    string row = Escape(source) + "\t" + Escape(field) + "\t" + Escape(value);
                    if (emitted.Add(row)) writer.WriteLine(row);
                };
                ReadOriginal(originalPath, emit);
                ReadSidecar(originalPath, emit);
            }
            return 0;
        } catch (Exception exception) {
            Console.Error.WriteLine(exception.Message);
            return 74;
        }
    }

    /// <summary>
    /// The percent sign is replaced first so the codes added afterwards are not escaped again;
    /// "a\tb%" becomes "a%09b%25".
    /// </summary>
    static string Escape(string text) {
        return text.Replace("%", "%25").Replace("\t", "%09").Replace("\r", "%0D").Replace("\n", "%0A").Replace("\0", "%00");
    }

    static void ReadOriginal(string path, Action<string, string, string> emit) {
        try {
            // The sharing flags let other processes keep writing, renaming or deleting the
            // original while it is read.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
                emit("Original", "File / Size", stream.Length.ToString(Invariant) + " bytes");
                string extension = Path.GetExtension(path).ToLowerInvariant();
                Action<string, string> tagged = (field, value) => emit("Original", field, value);
                // TiffMetadata passes embedded XMP bytes here; their fields are prefixed "Metadata
                // tags / ".
                Action<byte[]> nested = data => {
                    if (data != null)
                        using (MemoryStream xmp = new MemoryStream(data))
                            TryReadXmp(xmp, (field, value) => emit("Original", "Metadata tags / " + field, value));
                };
                // TiffMetadata runs first; ReadWithWic then rewinds the stream itself. The status
                // row appears only when both report nothing usable.
                bool parsedNativeTiff = TiffMetadata.ReadFile(stream, extension, tagged, nested);
                if (!ReadWithWic(stream, emit) && !parsedNativeTiff)
                    emit("Status", "Original", "Windows could not decode image metadata for this file.");
            }
        } catch (IOException) {
            emit("Status", "Original", "The original is offline or unreadable.");
        } catch (UnauthorizedAccessException) {
            emit("Status", "Original", "The original is offline or unreadable.");
        }
    }

    static bool ReadWithWic(Stream stream, Action<string, string, string> emit) {
        try {
            stream.Position = 0;
            // With BitmapCacheOption.None the decoder may read from the stream lazily, so all
            // frame and metadata access stays inside the using block.
            BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None);
            emit("Original", "File / Type", decoder.CodecInfo.FriendlyName);
            int frameCount = decoder.Frames.Count;
            for (int index = 0; index < frameCount; index++) {
                BitmapFrame frame = decoder.Frames[index];
                // A single frame gets no prefix; with three frames the second reports "Image 2 /
                // PixelWidth".
                string prefix = frameCount == 1 ? "" : "Image " + (index + 1).ToString(Invariant) + " / ";
                emit("Original", prefix + "PixelWidth", frame.PixelWidth.ToString(Invariant));
                emit("Original", prefix + "PixelHeight", frame.PixelHeight.ToString(Invariant));
                BitmapMetadata metadata = frame.Metadata as BitmapMetadata;
                if (metadata != null) ReportWic(metadata, prefix + "Metadata tags", 0, (field, value) => emit("Original", field, value));
            }
            // Success means at least one frame was decoded.
            return frameCount > 0;
        } catch (Exception exception) {
            // Only expected decoding failures become false; any other exception reaches Main and
            // yields exit code 74.
            if (!WicReadError(exception)) throw;
            return false;
        }
    }

    static bool WicReadError(Exception ex) {
        return ex is NotSupportedException || ex is IOException || ex is ArgumentException || ex is InvalidOperationException || ex is System.Runtime.InteropServices.COMException;
    }

    static void ReportWic(BitmapMetadata metadata, string prefix, int depth, Action<string, string> emit) {
        // Recursion stops at 16 nested metadata blocks.
        if (depth >= 16) return;
        try {
            foreach (string typedQuery in metadata) {
                // Each query has its own try, so one unreadable tag does not stop the rest; the
                // outer try covers failures while enumerating.
                try {
                    object value = metadata.GetQuery(typedQuery);
                    string metadataFormat = metadata.Format;
                    string field = prefix + " / " + QueryName(typedQuery, metadataFormat);
                    BitmapMetadata child = value as BitmapMetadata;
                    // Nested blocks recurse with the extended path. IFD, Exif and GPS blocks ask
                    // RenderWic to show packed rationals as fractions.
                    if (child != null) ReportWic(child, field, depth + 1, emit); else emit(field, RenderWic(value, metadataFormat == "ifd" || metadataFormat == "exif" || metadataFormat == "gps"));
                } catch (Exception exception) { if (!WicReadError(exception)) throw; }
            }
        } catch (Exception exception) { if (!WicReadError(exception)) throw; }
    }

    static string QueryName(string query, string format) {
        string name = query.TrimStart('/');
        int value;
        // "{ushort=" is 8 characters, so Substring(8, Length - 9) keeps only the digits:
        // "/{ushort=271}" passes 271 to TiffMetadata.Name under "TIFF". Other queries keep their
        // text without leading slashes.
        if (name.StartsWith("{ushort=", StringComparison.Ordinal) && name.EndsWith("}", StringComparison.Ordinal) &&
            int.TryParse(name.Substring(8, name.Length - 9), NumberStyles.Integer, Invariant, out value))
            return TiffMetadata.Name(format == "gps" ? "GPS" : format == "exif" ? "Exif" : "TIFF", value);
        return name;
    }

    static string RenderWic(object value, bool tiff) {
        if (value == null) return null;
        BitmapMetadataBlob blob = value as BitmapMetadataBlob;
        if (blob != null) {
            // Binary blobs are reported by length only; an empty blob yields null, which emit
            // skips.
            int length = blob.GetBlobValue().Length;
            return length > 0 ? "<" + length.ToString(Invariant) + " bytes of binary data>" : null;
        }
        IEnumerable collection = value as IEnumerable;
        if (collection != null && !(value is string))
            return string.Join(", ", collection.Cast<object>().Select(part => RenderWic(part, tiff)));
        // Low 32 bits come before the slash and high 32 bits after it: raw = (2 << 32) | 1 renders
        // "1/2". The signed case uses int casts.
        if (tiff && value is ulong) { ulong raw = (ulong)value; return ((uint)raw).ToString(Invariant) + "/" + ((uint)(raw >> 32)).ToString(Invariant); }
        if (tiff && value is long) { long raw = (long)value; return ((int)raw).ToString(Invariant) + "/" + ((int)(raw >> 32)).ToString(Invariant); }
        return Convert.ToString(value, Invariant);
    }

    static void ReadSidecar(string path, Action<string, string, string> emit) {
        string candidate = Path.ChangeExtension(path, ".xmp");
        // A file whose own extension is .xmp in any casing has no separate sidecar to read.
        if (string.Equals(candidate, path, StringComparison.OrdinalIgnoreCase)) return;
        // The uppercase name is tried only when the lowercase one was not found.
        if (!TryReadSidecar(candidate, emit)) TryReadSidecar(Path.ChangeExtension(path, ".XMP"), emit);
    }

    /// <summary>
    /// False means only "file or directory not found". Every other outcome returns true, with a
    /// status row on failure.
    /// </summary>
    static bool TryReadSidecar(string sidecar, Action<string, string, string> emit) {
        try {
            using (FileStream stream = new FileStream(sidecar, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
                // The sidecar path is reported only after its XMP was parsed.
                if (TryReadXmp(stream, (field, value) => emit("XMP sidecar", field, value))) emit("XMP sidecar", "File / Path", sidecar);
                else emit("Status", "XMP sidecar", "Windows could not read the XMP sidecar.");
            }
        } catch (FileNotFoundException) {
            return false;
        } catch (DirectoryNotFoundException) {
            return false;
        } catch (IOException) {
            emit("Status", "XMP sidecar", "Windows could not read the XMP sidecar.");
        } catch (UnauthorizedAccessException) {
            emit("Status", "XMP sidecar", "Windows could not read the XMP sidecar.");
        }
        return true;
    }

    static bool TryReadXmp(Stream stream, Action<string, string> emit) {
        try {
            // DTDs are refused, no external resolver is used and input is capped at 16777216
            // characters.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16777216 };
            using (XmlReader reader = XmlReader.Create(stream, settings)) {
                XDocument document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
                XNamespace rdf = RdfUri;
                XElement root = document.Descendants(rdf + "RDF").FirstOrDefault();
                // A document without rdf:RDF, or one that fails XML parsing, counts as unreadable.
                // Each top-level rdf:Description is reported starting from an empty path.
                if (root == null) return false;
                foreach (XElement description in root.Elements(rdf + "Description")) ReportXmp(description, "", 0, emit);
                return true;
            }
        } catch (XmlException) {
            return false;
        }
    }

    static string QualifiedName(XElement element, XName name) {
        // The prefix is looked up in the element's scope; an unprefixed namespace gives the bare
        // local name.
        string prefix = element.GetPrefixOfNamespace(name.Namespace);
        return string.IsNullOrEmpty(prefix) ? name.LocalName : prefix + ":" + name.LocalName;
    }

    static void ReportXmp(XElement element, string path, int depth, Action<string, string> emit) {
        // Recursion stops 32 elements deep.
        if (depth >= 32) return;
        XNamespace rdf = RdfUri;
        string namespacePath = path.Length == 0 ? "" : path + " / ";
        foreach (XAttribute attribute in element.Attributes()) {
            // Namespace declarations and rdf: or xml: attributes are skipped. Attributes such as
            // xmp:Rating="3" become fields like "xmp:Rating".
            if (!attribute.IsNamespaceDeclaration && attribute.Name.Namespace != rdf && attribute.Name.Namespace != XNamespace.Xml)
                emit(namespacePath + QualifiedName(element, attribute.Name), attribute.Value);
        }
        XAttribute resource = element.Attribute(rdf + "resource");
        if (resource != null) emit(path, resource.Value);
        // Leaf text is reported only below the top level, so whitespace directly inside
        // rdf:Description is ignored.
        if (!element.HasElements && path.Length != 0) emit(path, element.Value);
        // Counts children per name; index is how many same-named siblings came before, starting at
        // 0.
        Dictionary<XName, int> positions = new Dictionary<XName, int>();
        foreach (XElement child in element.Elements()) {
            int index;
            positions.TryGetValue(child.Name, out index);
            positions[child.Name] = index + 1;
            string childPath;
            if (child.Name == rdf + "li") {
                XAttribute language = child.Attribute(XNamespace.Xml + "lang");
                // List items append a suffix with no separator: "dc:title[x-default]" for a
                // language alternative, otherwise "dc:creator[0]", "dc:creator[1]".
                childPath = path + "[" + (language == null ? index.ToString(Invariant) : language.Value) + "]";
            } else if (child.Name.Namespace == rdf && (child.Name.LocalName == "Bag" || child.Name.LocalName == "Seq" || child.Name.LocalName == "Alt" || child.Name.LocalName == "Description")) {
                // RDF containers and nested descriptions add nothing to the path, so their items
                // attach to the owning property.
                childPath = path;
            } else {
                childPath = namespacePath + QualifiedName(child, child.Name);
                // Repeated property siblings are numbered from [1]; the first occurrence has no
                // suffix.
                if (index > 0) childPath += "[" + index.ToString(Invariant) + "]";
            }
            ReportXmp(child, childPath, depth + 1, emit);
        }
    }
}
