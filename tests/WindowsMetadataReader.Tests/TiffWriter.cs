using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>Lays out the bytes of a small TIFF file for the tests: each directory is followed by
/// its values of more than four bytes, and every offset counts from the TIFF header.</summary>
internal sealed class TiffWriter {
    static readonly int[] Sizes = { 0, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8, 4 };
    readonly bool little;
    readonly List<byte> bytes = new List<byte>();

    public TiffWriter(bool little) {
        this.little = little;
        bytes.AddRange(Encoding.ASCII.GetBytes(little ? "II" : "MM"));
        bytes.AddRange(U16(42));
        bytes.AddRange(U32(0));
    }

    public int Length { get { return bytes.Count; } }

    public byte[] U16(params int[] values) { return values.SelectMany(value => Number((uint)value, 2)).ToArray(); }

    public byte[] U32(params long[] values) { return values.SelectMany(value => Number((uint)value, 4)).ToArray(); }

    public static byte[] Ascii(string text) { return Encoding.UTF8.GetBytes(text + "\0"); }

    byte[] Number(uint value, int size) {
        byte[] result = new byte[size];
        for (int index = 0; index < size; index++) result[little ? index : size - 1 - index] = (byte)(value >> (8 * index));
        return result;
    }

    /// <summary>The bytes of a directory that will stand at offset <paramref name="at"/>.</summary>
    public byte[] Directory(int at, int next, params (int Tag, int Type, byte[] Value)[] fields) {
        List<byte> entries = new List<byte>(U16(fields.Length));
        List<byte> values = new List<byte>();
        int valuesAt = at + 2 + 12 * fields.Length + 4;
        foreach (var field in fields) {
            entries.AddRange(U16(field.Tag, field.Type));
            entries.AddRange(U32(field.Value.Length / Sizes[field.Type]));
            if (field.Value.Length <= 4) {
                entries.AddRange(field.Value.Concat(new byte[4 - field.Value.Length]));
            } else {
                entries.AddRange(U32(valuesAt + values.Count));
                values.AddRange(field.Value);
            }
        }
        entries.AddRange(U32(next));
        return entries.Concat(values).ToArray();
    }

    /// <summary>Appends a directory and returns its offset.</summary>
    public int Add(int next, params (int Tag, int Type, byte[] Value)[] fields) {
        int at = Length;
        bytes.AddRange(Directory(at, next, fields));
        return at;
    }

    public byte[] ToArray(int first) {
        byte[] result = bytes.ToArray();
        Array.Copy(U32(first), 0, result, 4, 4);
        return result;
    }
}
