// A stand-in for WPF's imaging (PresentationCore), used where WPF is absent, as under Mono. It
// holds only what WindowsMetadataReader calls, and it decodes nothing: BitmapDecoder.Create
// answers as Windows does for a stream that no installed codec decodes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace System.Windows.Media.Imaging {
    public enum BitmapCreateOptions { PreservePixelFormat = 1 }

    public enum BitmapCacheOption { None = 2 }

    public abstract class BitmapCodecInfo {
        public abstract string FriendlyName { get; }
    }

    public abstract class BitmapDecoder {
        public static BitmapDecoder Create(Stream bitmapStream, BitmapCreateOptions createOptions, BitmapCacheOption cacheOption) {
            throw new NotSupportedException("No imaging component suitable to complete this operation was found.");
        }

        public abstract BitmapCodecInfo CodecInfo { get; }
        public abstract ReadOnlyCollection<BitmapFrame> Frames { get; }
    }

    public abstract class BitmapFrame {
        public abstract int PixelWidth { get; }
        public abstract int PixelHeight { get; }
        public abstract BitmapMetadata Metadata { get; }
    }

    public abstract class BitmapMetadata : IEnumerable<string> {
        public abstract string Format { get; }
        public abstract object GetQuery(string query);
        public abstract IEnumerator<string> GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public abstract class BitmapMetadataBlob {
        public abstract byte[] GetBlobValue();
    }
}
