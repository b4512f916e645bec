/*
 * Extracts metadata from a TIFF-structured file, or from the Exif and XMP segments of a JPEG, and
 * reports each tag as a label and display string through the emit callback; raw XMP packets go to
 * the xmp callback instead. ReadFile first tries a TIFF header at offset zero, then falls back to
 * scanning JPEG segments for an embedded TIFF block. Report walks the image directories
 * breadth-first from the first directory offset, following the Exif and GPS links of each one. It
 * also derives decimal GPS coordinates and, for the first directory, a shutter count from two
 * maker-note layouts. Every read goes through one shared stream by absolute position, so each read
 * moves that stream's Position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

/// <summary>TIFF/EXIF reader with bounded decoding.</summary>
internal sealed class TiffMetadata
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Byte size of one value for each TIFF field type, indexed by type code 1 to 13; index 0 is
    /// unused, so type 0 is rejected when entries are parsed.
    /// </summary>
    private static readonly int[] Sizes = { 0, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8, 4 };
    /// <summary>
    /// Labels for tags of the TIFF section; Name also uses this table for any section other than
    /// Exif or GPS.
    /// </summary>
    private static readonly Dictionary<int, string> ImageNames = new Dictionary<int, string>
    {
        { 254, "SubfileType" }, { 256, "ImageWidth" }, { 257, "ImageLength" }, { 258, "BitsPerSample" },
        { 259, "Compression" }, { 262, "PhotometricInterpretation" }, { 270, "ImageDescription" },
        { 271, "Make" }, { 272, "Model" }, { 273, "StripOffsets" }, { 274, "Orientation" },
        { 277, "SamplesPerPixel" }, { 278, "RowsPerStrip" }, { 279, "StripByteCounts" },
        { 282, "XResolution" }, { 283, "YResolution" }, { 284, "PlanarConfiguration" },
        { 296, "ResolutionUnit" }, { 305, "Software" }, { 306, "DateTime" }, { 315, "Artist" },
        { 330, "SubIFDs" }, { 33432, "Copyright" }, { 33723, "IPTC" },
        { 34377, "PhotoshopResources" }, { 34675, "ICCProfile" }, { 40091, "XPTitle" },
        { 40092, "XPComment" }, { 40093, "XPAuthor" }, { 40094, "XPKeywords" },
        { 40095, "XPSubject" }, { 700, "XMP" }
    };
    private static readonly Dictionary<int, string> ExifNames = new Dictionary<int, string>
    {
        { 33434, "ExposureTime" }, { 33437, "FNumber" }, { 34850, "ExposureProgram" },
        { 34855, "ISO" }, { 34864, "SensitivityType" }, { 34866, "RecommendedExposureIndex" },
        { 36864, "ExifVersion" }, { 36867, "DateTimeOriginal" }, { 36868, "DateTimeDigitized" },
        { 36880, "OffsetTime" }, { 36881, "OffsetTimeOriginal" }, { 36882, "OffsetTimeDigitized" },
        { 37121, "ComponentsConfiguration" }, { 37122, "CompressedBitsPerPixel" },
        { 37377, "ShutterSpeedValue" }, { 37378, "ApertureValue" }, { 37379, "BrightnessValue" },
        { 37380, "ExposureBiasValue" }, { 37381, "MaxApertureValue" }, { 37382, "SubjectDistance" },
        { 37383, "MeteringMode" }, { 37384, "LightSource" }, { 37385, "Flash" },
        { 37386, "FocalLength" }, { 37396, "SubjectArea" }, { 37500, "MakerNote" },
        { 37510, "UserComment" }, { 37520, "SubSecTime" }, { 37521, "SubSecTimeOriginal" },
        { 37522, "SubSecTimeDigitized" }, { 40960, "FlashPixVersion" }, { 40961, "ColorSpace" },
        { 40962, "PixelXDimension" }, { 40963, "PixelYDimension" }, { 41486, "FocalPlaneXResolution" },
        { 41487, "FocalPlaneYResolution" }, { 41488, "FocalPlaneResolutionUnit" },
        { 41495, "SensingMethod" }, { 41728, "FileSource" }, { 41729, "SceneType" },
        { 41985, "CustomRendered" }, { 41986, "ExposureMode" }, { 41987, "WhiteBalance" },
        { 41988, "DigitalZoomRatio" }, { 41989, "FocalLengthIn35mmFilm" },
        { 41990, "SceneCaptureType" }, { 41991, "GainControl" }, { 41992, "Contrast" },
        { 41993, "Saturation" }, { 41994, "Sharpness" }, { 41996, "SubjectDistanceRange" },
        { 42016, "ImageUniqueID" }, { 42032, "CameraOwnerName" }, { 42033, "BodySerialNumber" },
        { 42034, "LensSpecification" }, { 42035, "LensMake" }, { 42036, "LensModel" },
        { 42037, "LensSerialNumber" }
    };
    /// <summary>
    /// Indexed directly by GPS tag number, so tag 2 maps to "Latitude".
    /// </summary>
    private static readonly string[] GpsNames =
    {
        "Version", "LatitudeRef", "Latitude", "LongitudeRef", "Longitude", "AltitudeRef",
        "Altitude", "TimeStamp", "Satellites", "Status", "MeasureMode", "DOP", "SpeedRef",
        "Speed", "TrackRef", "Track", "ImgDirectionRef", "ImgDirection", "MapDatum",
        "DestLatitudeRef", "DestLatitude", "DestLongitudeRef", "DestLongitude", "DestBearingRef",
        "DestBearing", "DestDistanceRef", "DestDistance", "ProcessingMethod", "AreaInformation",
        "DateStamp", "Differential", "HPositioningError"
    };

    /// <summary>
    /// One parsed directory entry; Offset is an absolute stream position where the value bytes
    /// start and Length is the total byte size.
    /// </summary>
    private sealed class Entry
    {
        public int Tag;
        public int Type;
        public uint Count;
        public long Offset;
        public long Length;
    }

    private readonly Stream stream;
    /// <summary>
    /// Stream position of the TIFF header; every offset stored inside the TIFF data counts from
    /// here.
    /// </summary>
    private readonly long begin;
    /// <summary>
    /// Exclusive upper bound for reads inside this TIFF block, either the stream end or the end of
    /// a JPEG segment.
    /// </summary>
    private readonly long end;
    private readonly bool little;
    /// <summary>
    /// Offset of the first image directory, relative to begin.
    /// </summary>
    private readonly uint first;

    /// <summary>
    /// Tags outside the known tables get a hex label, e.g. tag 1000 in section "TIFF" gives "Tag
    /// 0x03E8"; a GPS tag past the array end falls through to the image table.
    /// </summary>
    internal static string Name(string section, int tag)
    {
        if (section == "GPS" && tag >= 0 && tag < GpsNames.Length) return GpsNames[tag];
        string value;
        return (section == "Exif" ? ExifNames : ImageNames).TryGetValue(tag, out value) ? value : "Tag 0x" + tag.ToString("X4", Invariant);
    }

    private TiffMetadata(Stream stream, long begin, long end, bool little, uint first)
    {
        this.stream = stream;
        this.begin = begin;
        this.end = end;
        this.little = little;
        this.first = first;
    }

    /// <summary>
    /// Returns null instead of throwing when the range lies outside the stream or the stream ends
    /// early; the loop is needed because Stream.Read may return fewer bytes than asked.
    /// </summary>
    private static byte[] Read(Stream stream, long offset, int length)
    {
        if (offset < 0 || length < 0 || offset > stream.Length - length) return null;
        var bytes = new byte[length];
        stream.Position = offset;
        int total = 0;
        while (total < length)
        {
            int count = stream.Read(bytes, total, length - total);
            if (count == 0) return null;
            total += count;
        }
        return bytes;
    }

    /// <summary>
    /// Builds the value most significant byte first, taking bytes in reverse for little-endian;
    /// e.g. bytes 2A 00 little-endian give 0, then 42.
    /// </summary>
    private static uint Number(byte[] bytes, int offset, int size, bool little)
    {
        uint result = 0;
        for (int index = 0; index < size; index++)
            result = (result << 8) | bytes[offset + (little ? size - 1 - index : index)];
        return result;
    }

    private uint Number(byte[] bytes, int offset, int size) => Number(bytes, offset, size, little);

    /// <summary>
    /// Checks the 8-byte TIFF header: "II" (73) or "MM" (77) byte order mark, magic number 42, then
    /// the first directory offset.
    /// </summary>
    private static TiffMetadata Open(Stream stream, long begin, long end)
    {
        if (end - begin < 8) return null;
        var header = Read(stream, begin, 8);
        if (header == null) return null;
        bool little;
        if (header[0] == 73 && header[1] == 73) little = true;
        else if (header[0] == 77 && header[1] == 77) little = false;
        else return null;
        if (Number(header, 2, 2, little) != 42) return null;
        return new TiffMetadata(stream, begin, end, little, Number(header, 4, 4, little));
    }

    /// <summary>
    /// Returns true only if at least one non-empty image directory was reported.
    /// </summary>
    internal static bool ReadFile(Stream stream, string extension, Action<string, string> emit, Action<byte[]> xmp)
    {
        TiffMetadata metadata = Open(stream, 0, stream.Length);
        if (metadata == null)
        {
            // JPEG fallback: the file must start with the FF D8 start-of-image marker.
            var header = Read(stream, 0, 2);
            if (header == null || header[0] != 255 || header[1] != 216) return false;
            long offset = 2;
            while (offset < stream.Length - 3)
            {
                var segment = Read(stream, offset, 4);
                // Scanning stops at start-of-scan (DA) or end-of-image (D9), since the metadata
                // segments come before the image data.
                if (segment == null || segment[0] != 255 || segment[1] == 218 || segment[1] == 217) break;
                // A repeated FF is a fill byte, so the scan advances by one and rereads the
                // marker.
                if (segment[1] == 255) offset++;
                else
                {
                    // The big-endian segment length counts its own two bytes but not the two
                    // marker bytes, hence the +2 when moving to the next segment.
                    uint length = Number(segment, 2, 2, false);
                    if (length < 2 || offset + length + 2 > stream.Length) break;
                    if (segment[1] == 225 && length >= 16)
                    {
                        var identifier = Read(stream, offset + 4, 6);
                        // The TIFF block starts after the 4 marker/length bytes and the 6-byte
                        // Exif identifier; if several Exif segments exist, the last one examined
                        // replaces the earlier result.
                        if (Encoding.ASCII.GetString(identifier) == "Exif\0\0") metadata = Open(stream, offset + 10, offset + length + 2);
                        else if (length > 2 + "http://ns.adobe.com/xap/1.0/\0".Length && Encoding.ASCII.GetString(Read(stream, offset + 4, "http://ns.adobe.com/xap/1.0/\0".Length)) == "http://ns.adobe.com/xap/1.0/\0")
                            xmp(Read(stream, offset + 4 + "http://ns.adobe.com/xap/1.0/\0".Length, (int)length - 2 - "http://ns.adobe.com/xap/1.0/\0".Length));
                    }
                    offset += length + 2;
                }
            }
        }
        return metadata != null && metadata.Report(extension, emit, xmp);
    }

    /// <summary>
    /// Parses one directory: a 2-byte entry count, 12-byte entries, then a 4-byte offset of the
    /// next directory returned through next; any failed bounds check yields an empty dictionary.
    /// </summary>
    private Dictionary<int, Entry> Directory(long offset, long limit, out uint next)
    {
        next = 0;
        var entries = new Dictionary<int, Entry>();
        if (offset < begin + 8 || offset > limit - 2) return entries;
        var countBytes = Read(stream, offset, 2);
        if (countBytes == null) return entries;
        int count = (int)Number(countBytes, 0, 2);
        int length = 12 * count + 4;
        // The entry table is checked against limit without the trailing next pointer, so a table
        // ending exactly at limit still yields its entries.
        if (offset + 2 + length - 4 > limit) return entries;
        var bytes = Read(stream, offset + 2, length - 4);
        if (bytes == null) return entries;
        for (int position = 0; position < bytes.Length; position += 12)
        {
            int tag = (int)Number(bytes, position, 2);
            int type = (int)Number(bytes, position + 2, 2);
            uint countValue = Number(bytes, position + 4, 4);
            // Entries with an unknown type or zero count are skipped; a duplicate tag overwrites
            // the earlier entry.
            if (type <= 0 || type >= Sizes.Length || countValue == 0) continue;
            long size = countValue * (long)Sizes[type];
            // Values of 4 bytes or fewer are stored inline in the entry's last field; e.g. two
            // SHORTs give size 4 and stay inline, while one RATIONAL (8 bytes) is read through an
            // offset relative to begin.
            long valueOffset = size <= 4 ? offset + 2 + position + 8 : begin + Number(bytes, position + 8, 4);
            if (valueOffset < begin || size > limit - valueOffset) continue;
            entries[tag] = new Entry { Tag = tag, Type = type, Count = countValue, Offset = valueOffset, Length = size };
        }
        if (offset + 2 + length <= limit)
        {
            var nextBytes = Read(stream, offset + 2 + bytes.Length, 4);
            if (nextBytes != null) next = Number(nextBytes, 0, 4);
        }
        return entries;
    }

    /// <summary>
    /// Follows a pointer tag to a sub-directory; the pointer must be a single LONG or IFD value,
    /// and that sub-directory's own next pointer is discarded.
    /// </summary>
    private Dictionary<int, Entry> ReadLink(Dictionary<int, Entry> entries, int tag)
    {
        Entry entry;
        if (!entries.TryGetValue(tag, out entry) || (entry.Type != 4 && entry.Type != 13) || entry.Count != 1) return new Dictionary<int, Entry>();
        var value = Read(stream, entry.Offset, 4);
        uint ignored;
        return Directory(begin + Number(value, 0, 4), end, out ignored);
    }

    private string Display(Entry entry)
    {
        // Undefined-type data, values over 1 MiB, and non-ASCII fields with more than 512 values
        // are summarized by byte count rather than decoded.
        if (entry.Type == 7 || entry.Length > 1048576 || (entry.Type != 2 && entry.Count > 512))
        {
            // 4-byte version tags of undefined type are shown as their ASCII characters.
            if (entry.Type == 7 && (entry.Tag == 36864 || entry.Tag == 40960) && entry.Length == 4)
                return Encoding.ASCII.GetString(Read(stream, entry.Offset, 4)).TrimEnd('\0');
            return "<" + entry.Length.ToString(Invariant) + " bytes of binary data>";
        }
        var bytes = Read(stream, entry.Offset, (int)entry.Length);
        if (bytes == null) return null;
        if (entry.Type == 2)
        {
            // ASCII fields are decoded as strict UTF-8 first; invalid sequences throw, which
            // triggers the code page 1252 fallback.
            try { return new UTF8Encoding(false, true).GetString(bytes).TrimEnd('\0'); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(1252).GetString(bytes).TrimEnd('\0'); }
        }
        // These BYTE-typed tags hold UTF-16 little-endian text.
        if (entry.Type == 1 && entry.Tag >= 40091 && entry.Tag <= 40095) return Encoding.Unicode.GetString(bytes).TrimEnd('\0');
        int size = Sizes[entry.Type];
        var values = new List<string>();
        for (int position = 0; position < bytes.Length; position += size)
        {
            // Reads at most 4 bytes: the whole value for small types, or the numerator of a
            // rational.
            uint value = Number(bytes, position, Math.Min(size, 4));
            switch (entry.Type)
            {
                case 5: values.Add(value + "/" + Number(bytes, position + 4, 4)); break;
                // Signed rationals cast both numerator and denominator to int, so FFFFFFFF/2 shows
                // as "-1/2".
                case 10: values.Add((int)value + "/" + (int)Number(bytes, position + 4, 4)); break;
                case 6: values.Add(((sbyte)value).ToString(Invariant)); break;
                case 8: values.Add(((short)value).ToString(Invariant)); break;
                case 9: values.Add(((int)value).ToString(Invariant)); break;
                case 11:
                case 12:
                    var ieee = new byte[size];
                    Array.Copy(bytes, position, ieee, 0, size);
                    // Float bytes are reversed when the file's byte order differs from the
                    // machine's, so BitConverter reads them correctly.
                    if (little != BitConverter.IsLittleEndian) Array.Reverse(ieee);
                    values.Add(size == 4 ? BitConverter.ToSingle(ieee, 0).ToString(Invariant) : BitConverter.ToDouble(ieee, 0).ToString(Invariant)); break;
                default: values.Add(value.ToString(Invariant)); break;
            }
        }
        return string.Join(", ", values.ToArray());
    }

    private void ReportDirectory(Dictionary<int, Entry> entries, string prefix, string section, Action<string, string> emit, Action<byte[]> xmp)
    {
        foreach (var entry in entries.Values)
        {
            // The Exif and GPS pointer tags are not emitted; Report follows them as links instead.
            if (entry.Tag == 34665 || entry.Tag == 34853) continue;
            // XMP stored in the TIFF section up to 8 MiB goes raw to the xmp callback instead of
            // being emitted as text.
            if (entry.Tag == 700 && section == "TIFF" && entry.Length <= 8388608) { xmp(Read(stream, entry.Offset, (int)entry.Length)); continue; }
            emit(prefix + section + " / " + Name(section, entry.Tag), Display(entry));
        }
    }

    /// <summary>
    /// Breadth-first walk over the next-directory chain and SubIFDs; seen stops revisiting an
    /// offset, and the 64-offset cap bounds the work on cyclic or bloated files.
    /// </summary>
    private bool Report(string extension, Action<string, string> emit, Action<byte[]> xmp)
    {
        var seen = new HashSet<uint>();
        var queue = new Queue<uint>();
        queue.Enqueue(first);
        int index = 0;
        while (queue.Count > 0 && seen.Count < 64)
        {
            uint offset = queue.Dequeue();
            if (offset == 0 || !seen.Add(offset)) continue;
            uint next;
            var directory = Directory(begin + offset, end, out next);
            // Empty or unreadable directories are skipped without counting, so the second
            // directory with entries gets the prefix "Image 2 / ".
            if (directory.Count == 0) continue;
            string prefix = index == 0 ? "" : "Image " + (index + 1) + " / ";
            ReportDirectory(directory, prefix, "TIFF", emit, xmp);
            var exif = ReadLink(directory, 34665);
            var gps = ReadLink(directory, 34853);
            ReportDirectory(exif, prefix, "Exif", emit, xmp);
            ReportDirectory(gps, prefix, "GPS", emit, xmp);
            double latitude, longitude;
            if (Coordinate(gps, 1, 2, 'N', 'S', 90, out latitude) && Coordinate(gps, 3, 4, 'E', 'W', 180, out longitude))
                emit(prefix + "GPS coordinates", latitude.ToString("F8", Invariant) + ", " + longitude.ToString("F8", Invariant));
            if (index == 0) ShutterCount(directory, exif, extension, emit);
            index++;
            if (next != 0) queue.Enqueue(next);
            Entry subOffsets;
            // Each SubIFDs offset, up to 64 of them, is queued as another directory to walk.
            if (directory.TryGetValue(330, out subOffsets) && (subOffsets.Type == 4 || subOffsets.Type == 13) && subOffsets.Count <= 64)
            {
                var bytes = Read(stream, subOffsets.Offset, (int)subOffsets.Length);
                if (bytes != null) for (int position = 0; position < bytes.Length; position += 4) queue.Enqueue(Number(bytes, position, 4));
            }
        }
        return index > 0;
    }

    /// <summary>
    /// Combines degrees, minutes and seconds as three rationals; e.g. 51/1, 30/1, 36/1 gives 51 +
    /// 30/60 + 36/3600 = 51.51, negated for the negative reference letter and rejected beyond max.
    /// </summary>
    private bool Coordinate(Dictionary<int, Entry> gps, int refTag, int coordTag, char positive, char negative, int max, out double result)
    {
        result = 0;
        Entry reference, value;
        if (!gps.TryGetValue(refTag, out reference) || !gps.TryGetValue(coordTag, out value) || value.Type != 5 || value.Count != 3) return false;
        var refBytes = Read(stream, reference.Offset, 1);
        var bytes = Read(stream, value.Offset, 24);
        if (bytes == null || refBytes == null || (refBytes[0] != positive && refBytes[0] != negative)) return false;
        double divisor = 1;
        for (int position = 0; position < 24; position += 8)
        {
            uint denominator = Number(bytes, position + 4, 4);
            if (denominator == 0) return false;
            result += Number(bytes, position, 4) / (divisor * denominator);
            divisor *= 60;
        }
        if (refBytes[0] == negative) result = -result;
        return Math.Abs(result) <= max;
    }

    /// <summary>
    /// Emits at most one shutter count from the maker note, trying two layouts chosen by the maker
    /// note's leading marker or by the file extension and model string.
    /// </summary>
    private void ShutterCount(Dictionary<int, Entry> root, Dictionary<int, Entry> exif, string extension, Action<string, string> emit)
    {
        Entry makerNote;
        if (!exif.TryGetValue(37500, out makerNote) || makerNote.Type != 7 || makerNote.Length < 12) return;
        Entry model;
        long limit = makerNote.Offset + makerNote.Length;
        var marker = Read(stream, makerNote.Offset, 10);
        if (marker != null && Encoding.ASCII.GetString(marker, 0, 6) == "Nikon\0" && marker[6] == 2)
        {
            // This layout embeds its own TIFF header 10 bytes in, so its offsets count from there
            // rather than from this block's begin.
            var maker = Open(stream, makerNote.Offset + 10, limit);
            uint ignored;
            Entry count;
            // The count must be tag 167 as a single LONG in the first directory of the embedded
            // block.
            if (maker != null && maker.Directory(maker.begin + maker.first, limit, out ignored).TryGetValue(167, out count) && count.Type == 4 && count.Count == 1)
            {
                emit("MakerNikon / ShutterCount", maker.Display(count));
                return;
            }
        }
        else if (extension == ".arw" && root.TryGetValue(272, out model) && model.Type == 2 && model.Length < 128 && Display(model).Trim() == "ILCE-7RM5")
        {
            uint ignored;
            Entry tag;
            // This layout has a directory directly at the maker-note start, with offsets relative
            // to the outer TIFF begin; tag 36944 must be undefined-type data of at least 62 bytes.
            if (!Directory(makerNote.Offset, limit, out ignored).TryGetValue(36944, out tag) || tag.Type != 7 || tag.Offset < makerNote.Offset || tag.Length < 62) return;
            var sample = Read(stream, tag.Offset + 58, 3);
            if (sample != null)
            {
                // Three decoded bytes form a little-endian 24-bit number; e.g. decoded bytes 10,
                // 27, 00 (hex) give 10000.
                uint count = DecodeSonyByte(sample[0]) | (DecodeSonyByte(sample[1]) << 8) | (DecodeSonyByte(sample[2]) << 16);
                emit("MakerSony / ShutterCount", count.ToString(Invariant));
            }
        }
    }

    /// <summary>
    /// Reverses a cube modulo 249 by searching for the value whose cube gives the encoded byte;
    /// bytes 249 and above, and bytes with no such value, are returned unchanged.
    /// </summary>
    private static uint DecodeSonyByte(uint encoded)
    {
        if (encoded >= 249) return encoded;
        for (uint value = 0; value < 249; value++) if ((value * value * value % 249) == encoded) return value;
        return encoded;
    }
}
