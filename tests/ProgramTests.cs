/*
 * Runs the built splitter as a child process against firmware images built in memory, then
 * compares the files it writes with the bytes that went in. Block, Part and Filler build the
 * layouts the program parses. NewDir writes their concatenation as fw.bin in a new temporary
 * folder, and Run executes the program there so its outputs land beside the input for Read to
 * check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace fw_splitter.Tests
{
    // Each test runs the built program as a user runs it, in a fresh folder, since it writes its
    // files into the current folder.
    public class ProgramTests
    {
        static string Run(string dir, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "fw_splitter.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            using Process process = Process.Start(info);
            // Reading stdout to the end before WaitForExit keeps the child from blocking on a full
            // pipe while the test waits for it to exit.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Every case expects exit code 0, error paths included, so failures show up only in
            // the printed text.
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        static string NewDir(params byte[][] firmware)
        {
            string dir = Directory.CreateTempSubdirectory("fw_splitter").FullName;
            // With no parts, fw.bin is written empty.
            File.WriteAllBytes(Path.Combine(dir, "fw.bin"), firmware.SelectMany(part => part).ToArray());
            return dir;
        }

        static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

        static byte[] Block(int type, byte[] payload)
        {
            // The size counts the 6-byte header too and is stored little-endian in two bytes: a
            // 51203-byte payload gives 51209 = 0xC809, written as 0x09 then 0xC8.
            int size = payload.Length + 6;
            return Ascii("MMM").Concat(new[] { (byte)type, (byte)size, (byte)(size >> 8) }).Concat(payload).ToArray();
        }

        // A master part: the 56-byte FILE_INFO header with the total size at 0x20, then its body.
        static byte[] Part(int size)
        {
            byte[] part = Enumerable.Range(0, size).Select(i => (byte)(i % 251)).ToArray();
            // The 17-byte marker is MMM, type 1, 0x38 (56, the header length), three zero bytes,
            // then FILE_INFO; the rest of the 56 bytes stays zero.
            byte[] header = Ascii("MMM\x01\x38\0\0\0FILE_INFO");
            Array.Clear(part, 0, 56);
            header.CopyTo(part, 0);
            // The size goes in machine byte order at 0x20, so size must be at least 0x24; body
            // bytes follow i % 251 so a misplaced offset breaks the comparison.
            BitConverter.GetBytes(size).CopyTo(part, 0x20);
            return part;
        }

        // Filler up to the next 1 KiB boundary, opening with a near miss of the FILE_INFO marker.
        static byte[] Filler(int used)
        {
            // The length rounds used up to a multiple of 1024: for 1500, (1500 + 1023) % 1024 =
            // 475, giving 548 bytes and 2048 in total. The 13-byte marker below needs at least
            // that much room, which each size used here leaves.
            byte[] filler = Enumerable.Repeat((byte)0xFF, 1023 - (used + 1023) % 1024).ToArray();
            // The marker stops at FILE_, so only a match on all of FILE_INFO may start a part.
            Ascii("MMM\x01\x38\0\0\0FILE_").CopyTo(filler, 0);
            return filler;
        }

        static byte[] Read(string dir, string name) => File.ReadAllBytes(Path.Combine(dir, name));

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            Assert.Contains("Usage: fw_splitter filename [-s position] [-h] [-m]", Run(NewDir()));
        }

        [Fact]
        public void SplitSavesPayloadsAndWholeRemainder()
        {
            // 51203 bytes makes the size's high byte nonzero.
            byte[] large = Enumerable.Range(0, 51203).Select(i => (byte)(i % 7)).ToArray();
            string dir = NewDir(Block(3, large), Block(7, Ascii("world!!")), Ascii("ABCDEFGH"));
            Run(dir, "fw.bin");
            Assert.Equal(large, Read(dir, "Block1 type3"));
            Assert.Equal(Ascii("world!!"), Read(dir, "Block2 type7"));
            // Bytes after the last block are saved whole under type U.
            Assert.Equal(Ascii("ABCDEFGH"), Read(dir, "Block3 typeU"));
        }

        [Fact]
        public void HeaderOptionKeepsHeaderBytesAndEmptyRemainder()
        {
            byte[] first = Block(5, Ascii("hello")), second = Block(7, Ascii("world!!"));
            string dir = NewDir(first, second);
            Run(dir, "fw.bin", "-h");
            Assert.Equal(first, Read(dir, "Block1 type5"));
            Assert.Equal(second, Read(dir, "Block2 type7"));
            // With -h each file keeps its 6-byte header, and an empty remainder file is still
            // written.
            Assert.Empty(Read(dir, "Block3 typeU"));
        }

        [Fact]
        public void StartPositionSkipsLeadingBytes()
        {
            string dir = NewDir(Ascii("junk!"), Block(5, Ascii("hello")), Ascii("xy"));
            // -s 5 skips the five junk bytes; numbering still begins at Block1.
            Run(dir, "fw.bin", "-s", "5");
            Assert.Equal(Ascii("hello"), Read(dir, "Block1 type5"));
            Assert.Equal(Ascii("xy"), Read(dir, "Block2 typeU"));
        }

        [Fact]
        public void MasterFlashSavesFourPartsAndCatalog()
        {
            byte[][] parts = { Part(100), Part(1500), Part(20000), Part(300) };
            string dir = NewDir(parts.SelectMany(part => new[] { part, Filler(part.Length) }).ToArray());
            Run(dir, "fw.bin", "-m");
            string[] names = { "BOOTLOADER", "EXT_BOOTLOADER", "ROM", "VIVA" };
            for (int i = 0; i < 4; i++)
                Assert.Equal(parts[i], Read(dir, names[i]));
            string[] catalog = File.ReadAllLines(Path.Combine(dir, "cat.cfg"));
            // The catalog must list the four names in this order, with four-space indentation.
            Assert.Equal(names.Select(name => "    - file: " + name), catalog.Where(line => line.Contains("- file:")));
        }

        [Fact]
        public void ErrorPaths()
        {
            string dir = NewDir();
            Assert.Contains("Can not open firmware file missing.bin", Run(dir, "missing.bin"));

            dir = NewDir(Ascii("no header here"));
            Assert.Contains("Header not found!", Run(dir, "fw.bin"));
            // Only fw.bin remains, so nothing is written when no header is found.
            Assert.Single(Directory.GetFiles(dir));

            dir = NewDir(Part(100), Filler(100), Part(200), Filler(200), Part(300), Filler(300));
            // Only three parts are present where four are read, so the run fails without writing
            // cat.cfg.
            Assert.Contains("Header not found", Run(dir, "fw.bin", "-m"));
            Assert.False(File.Exists(Path.Combine(dir, "cat.cfg")));

            dir = NewDir(Block(5, Ascii("hello")));
            Assert.Contains("Invalid parameter!", Run(dir, "fw.bin", "-x"));
            // An unknown option prints a message, yet splitting still proceeds.
            Assert.Equal(Ascii("hello"), Read(dir, "Block1 type5"));
        }
    }
}
