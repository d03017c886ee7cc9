using Xunit;

namespace Tests;

public class LeafUnpackTests : ProgramTest
{
    static readonly byte[] Key = [3, 0x51, 200, 7, 99, 0x10, 0xEE, 1, 42, 0x80, 250];

    static byte[] Contents(int i) => Enumerable.Range(0, 5 + i % 20).Select(j => (byte)(i * 13 + j)).ToArray();

    // An archive of count entries F000.DAT, F001.DAT, ...: data from offset 10, then the table,
    // both stored with Key added to each byte.
    static byte[] Archive(int count)
    {
        var bin = new List<byte>("LEAFPACK"u8.ToArray()) { (byte)count, (byte)(count >> 8) };
        var table = new List<byte>();
        for (int i = 0; i < count; i++)
        {
            byte[] data = Contents(i);
            table.AddRange($"F{i:D3}    DAT\0".Select(ch => (byte)ch));
            table.AddRange(BitConverter.GetBytes(bin.Count));
            table.AddRange(BitConverter.GetBytes(data.Length));
            table.AddRange(BitConverter.GetBytes(bin.Count + data.Length));
            bin.AddRange(data.Select((b, j) => (byte)(b + Key[j % 11])));
        }
        bin.AddRange(table.Select((b, j) => (byte)(b + Key[j % 11])));
        return bin.ToArray();
    }

    [Fact]
    public void L_lists_each_entry_with_offset_and_length()
    {
        Write("DATA.PAK", Archive(114));

        string output = Run("LEAFUNPACK", "l", "DATA.PAK");

        Assert.StartsWith("type: SAORIN", output);
        Assert.Contains("    F000.DAT   0x     A        5", output);
        Assert.Contains("    F001.DAT   0x     F        6", output);
        Assert.Contains("    F113.DAT   0x   643       18", output);
    }

    [Fact]
    public void X_extracts_every_entry_into_the_destination_folder()
    {
        Write("DATA.PAK", Archive(114));

        Assert.Contains("All files are extracted.", Run("LEAFUNPACK", "x", "DATA.PAK", "out"));

        Assert.Equal(114, Directory.GetFiles(Path.Combine(Dir, "out")).Length);
        for (int i = 0; i < 114; i++)
        {
            Assert.Equal(Contents(i), Read($"out/F{i:D3}.DAT"));
        }
    }

    [Fact]
    public void Mistakes_are_reported()
    {
        Write("DATA.PAK", Archive(115));
        Assert.Contains("unknown type. abort.", Run("LEAFUNPACK", "l", "DATA.PAK"));
        Assert.Contains("pak file not found.", Run("LEAFUNPACK", "x", "NONE.PAK", "out"));
        Assert.False(Directory.Exists(Path.Combine(Dir, "out")));
        Assert.Contains("usage: LEAFUNPACK", Run("LEAFUNPACK", "x", "DATA.PAK"));
        Assert.Contains("usage: LEAFUNPACK", Run("LEAFUNPACK", "l", "DATA.PAK", "out"));
    }
}
