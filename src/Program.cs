/*
 * Splits a firmware image into separate output files, all driven through one shared input
 * FileStream whose position each helper advances and leaves where the next call expects it. By
 * default it walks back-to-back blocks that each start with three 'M' bytes, a type byte and a
 * 16-bit little-endian size, saving each as "Block{n} type{t}" and the unmatched tail as a final
 * file. In master mode it instead scans for four marker-tagged blocks in a fixed order, saves each
 * whole block under a fixed name with the stream rounded up to a 1024-byte boundary between them,
 * then writes cat.cfg naming those files. Command-line options are applied before either mode
 * reads anything.
 */
using System;
using System.Linq;
using System.IO;

namespace fw_splitter
{
    class Program
    {
        /// <summary>
        /// Header fields as parseHeader reads them after the three 'M' bytes; together with those
        /// bytes the header is six bytes long.
        /// </summary>
        public struct blockHeader
        {
            public int type;
            /// <summary>
            /// Built from two bytes, low byte first; Main treats it as the length of the whole
            /// block, six header bytes included.
            /// </summary>
            public int size;
        }

        /// <summary>
        /// Consumes 3 bytes on success, so the stream is positioned at the block type byte. On
        /// failure it steps back by the bytes it read, leaving the stream where it was.
        /// </summary>
        static public bool hasHeader(FileStream fl)
        {
            byte[] arr = new byte[3];

            int bytesRead = fl.Read(arr, 0, 3);
            // A short read near the end leaves zeros in the unread slots of the fresh array, so
            // end of file fails the check too.
            for (int i = 0; i < 3; i++)
                if (arr[i] != 'M')
                {
                    fl.Seek(-bytesRead, SeekOrigin.Current);
                    return false;
                }

            return true;
        }

        /// <summary>
        /// Slides a 17-byte window over the stream one byte at a time until it equals the master
        /// marker, then leaves the stream on the type byte so parseHeader reads type 1 and size 56;
        /// returns false when the end is reached without a match.
        /// </summary>
        static public bool findHeader(FileStream fl)
        {
            byte[] sample = { (byte)'M', (byte)'M', (byte)'M', 0x01, 0x38, 0x00, 0x00, 0x00, (byte)'F', (byte)'I', (byte)'L', (byte)'E', (byte)'_', (byte)'I', (byte)'N', (byte)'F', (byte)'O' };
            byte[] arr = new byte[17];
            long offset;
            int bytesToRead = 17;

            do
            {
                // The first pass fills all 17 slots; later passes fill only the last slot freed by
                // the shift below.
                fl.Read(arr, 17 - bytesToRead, bytesToRead);
                offset = fl.Position;
                bytesToRead = 0;
                // bytesToRead is reused here as the count of leading bytes that match.
                do
                {
                    if (sample[bytesToRead] != arr[bytesToRead])
                        break;
                    bytesToRead++;
                }
                while (bytesToRead < 17);

                if (bytesToRead == 17)
                {
                    // offset is just past the window, so stepping back 14 lands on window index 3;
                    // a marker starting at 100 gives offset 117 and a seek to 103.
                    fl.Seek(offset - 14, SeekOrigin.Begin);
                    return true;
                }

                // Step forward one byte, so a marker that starts inside a partial match is still
                // found; bytes 1..16 move to the front of the buffer and 1 new byte is read.
                bytesToRead = 1;
                Array.Copy(arr, bytesToRead, arr, 0, 17 - bytesToRead);
            }
            while (offset + bytesToRead < fl.Length);

            return false;
        }

        /// <summary>
        /// Copies everything from the current position to end of file in 16 KB chunks into a file
        /// numbered one past the last saved block, with type "U"; at end of file the output is
        /// empty.
        /// </summary>
        static public void writeRemain(FileStream fl, int blkNum)
        {
            FileStream fl1;
            string flName;
            byte[] arr = new byte[16384];
            int size = 0;

            flName = string.Format("Block{0} type{1}", blkNum + 1, "U");
            fl1 = File.Open(flName, FileMode.Create);
            do
            {
                size = fl.Read(arr, 0, 16384);
                if (size > 0)
                    fl1.Write(arr, 0, size);
            }
            while (size > 0);
            fl1.Close();
        }

        /// <summary>
        /// Consumes three bytes: the type, then the size low byte and high byte.
        /// </summary>
        static public blockHeader parseHeader(FileStream fl)
        {
            blockHeader hd;
            hd.type = fl.ReadByte();
            hd.size = fl.ReadByte() + (fl.ReadByte() << 8);
            Console.WriteLine("Found block: type {0}, size {1}", hd.type, hd.size);
            return hd;
        }

        /// <summary>
        /// Finds the next marker, then writes the 56-byte header plus the rest of the block, whose
        /// length the header gives, into blockName; afterwards the input is aligned for the next
        /// search.
        /// </summary>
        static public bool parseMasterBlock(string blockName, FileStream fl1)
        {
            FileStream fl;
            blockHeader hd;
            int size = 0, bytesToRead = 0, bytesRead = 0;
            long iPosition = 0;
            byte[] arr = new byte[16384];

            if (!findHeader(fl1))
            {
                Console.WriteLine("Header not found");
                return false;
            }

            hd = parseHeader(fl1);
            size = hd.size;
            fl1.Seek(-6, SeekOrigin.Current); // step back 6 bytes to read block's header

            // findHeader matched the size bytes 0x38 0x00, so hd.size is 56 and fits the buffer.
            bytesRead = fl1.Read(arr, 0, size);
            fl = File.Open(blockName, FileMode.Create);
            if (bytesRead != size)
            {
                Console.WriteLine("Error reading file!");
                fl.Close();
                return false;
            }

            fl.Write(arr, 0, bytesRead); // write block header

            // Bytes 0x20 to 0x23 of the header form a 32-bit little-endian total block size that
            // includes the 56 header bytes already written.
            size = arr[0x20] + (arr[0x21] << 8) + (arr[0x22] << 16) + (arr[0x23] << 24);
            Console.WriteLine("Possibly found {0} block. Size is {1} bytes, saving ...", blockName, size);

            // For a total of 20000, 19944 bytes remain; they are copied in 16384-byte chunks, here
            // 16384 then 3560.
            bytesToRead = size - hd.size;
            do
            {
                if (bytesToRead >= 16384)
                    size = 16384;
                else
                    size = bytesToRead;

                bytesRead = fl1.Read(arr, 0, size);
                if (bytesRead != size)
                {
                    Console.WriteLine("Error reading file!");
                    fl.Close();
                    return false;
                }

                fl.Write(arr, 0, bytesRead);
                bytesToRead -= bytesRead;
            }
            while (bytesToRead > 0);

            fl.Close();

            // Rounds the position up to the next multiple of 1024, so 5000 becomes 5120 while 4096
            // stays put; the next findHeader scan starts there.
            iPosition = fl1.Position / 1024;
            if (fl1.Position % 1024 != 0)
                iPosition++;
            fl1.Seek(iPosition * 1024, SeekOrigin.Begin);

            return true;
        }

        static void Main(string[] args)
        {
            byte[] arr = new byte[65536];
            blockHeader hd;
            bool saveHeader = false;
            bool masterFlash = false;

            int bytesRead = 0;
            int bytesToRead = 0;
            int blkNum = 0;

            if (args.Length == 0)
            {
                Console.WriteLine("Usage: fw_splitter filename [-s position] [-h] [-m]");
                Console.WriteLine("  filename - firmware file");
                Console.WriteLine("  -s position - start splitting from specified position");
                Console.WriteLine("  -h - save block header");
                Console.WriteLine("  -m - \"master flash\" mode. Includes -h parameter. Suitable for fullflash files only.");

                return;
            }
            
            FileStream fl;
            try
            {
                fl = new FileStream(args[0], FileMode.Open, System.IO.FileAccess.Read);
            }
            catch
            {
                Console.WriteLine("Can not open firmware file {0}", args[0]);
                return;
            }

            // Options are handled in order after the file opens, so -s moves the stream before
            // either mode starts reading.
            for (int i = 1; i < args.Length; i++)
                switch (args[i])
                {
                    case "-s":
                        fl.Seek(Convert.ToInt64(args[i + 1]), SeekOrigin.Begin);
                        i++;
                        break;
                    case "-m":
                        masterFlash = true;
                        break;
                    case "-h":
                        saveHeader = true;
                        break;
                    default:
                        Console.WriteLine("Invalid parameter!");
                        break;
                }

            if (!masterFlash)
            {
                if (!hasHeader(fl))
                {
                    Console.WriteLine("Header not found!");
                    return;
                }

                do
                {
                    hd = parseHeader(fl);
                    bytesToRead = hd.size;

                    if (saveHeader)
                        fl.Seek(-6, SeekOrigin.Current); // step back 6 bytes to read block's header
                    else
                        bytesToRead -= 6;

                    // arr holds any size the 16-bit field can give. A short read skips saving the
                    // block but the loop still continues.
                    bytesRead = fl.Read(arr, 0, bytesToRead);
                    if (bytesRead == bytesToRead)
                    {
                        // Only saved blocks advance the counter, so file numbers stay consecutive
                        // and writeRemain numbers the tail after them.
                        blkNum++;
                        string blockName = string.Format("Block{0} type{1}", blkNum, hd.type);
                        FileStream fl1 = File.Open(blockName, FileMode.Create);
                        fl1.Write(arr, 0, bytesToRead);
                        fl1.Close();
                    }        
                }
                while (hasHeader(fl));

                // The loop stops at the first position without three 'M' bytes, and hasHeader has
                // stepped back, so the tail starts exactly there.
                writeRemain(fl, blkNum);
                return;
            }

            Console.WriteLine("Trying to do \"master flash\".");
            // The order matters because each search resumes where the previous block ended; any
            // failure stops before cat.cfg is written.
            if (!parseMasterBlock("BOOTLOADER", fl))
                return;

            if (!parseMasterBlock("EXT_BOOTLOADER", fl))
                return;

            if (!parseMasterBlock("ROM", fl))
                return;

            if (!parseMasterBlock("VIVA", fl))
                return;

            // Lists the two bootloader files in the boot region and ROM and VIVA in the main
            // region, matching the names saved above.
            StreamWriter sw = new StreamWriter("cat.cfg");
            sw.WriteLine("general:");
            sw.WriteLine("    config_version : alpha");
            sw.WriteLine("    platform: MT6260");
            sw.WriteLine("boot_region:");
            sw.WriteLine("  alignment: block");
            sw.WriteLine("  rom:");
            sw.WriteLine("    - file: BOOTLOADER");
            sw.WriteLine("    - file: EXT_BOOTLOADER");
            sw.WriteLine("control_block_region:");
            sw.WriteLine("  rom:");
            sw.WriteLine("main_region:");
            sw.WriteLine("  alignment: block");
            sw.WriteLine("  rom:");
            sw.WriteLine("    - file: ROM");
            sw.WriteLine("    - file: VIVA");
            sw.Close();
        }
    }
}
