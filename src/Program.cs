/*
 * Reads a save-state file into memory and inflates its body with zlib when the header marks it
 * compressed, then asks the user for a world, level and area number. It finds the RAM block by
 * scanning for the "WRAM" marker and writes the three numbers as single bytes at fixed distances
 * from that block. It then rewrites the file with the same header, marked uncompressed, and
 * launches the emulator with load-slot 9 so the patched state is used.
 */
using System;
using System.IO;
using System.Diagnostics;
using Ionic.Zlib;

namespace nsmblaunch
{
    class Program
    {
        static void Main(string[] args)
        {
            string file = "nsmb.ds9";

            Console.WriteLine("Reading input file...");

            //Read entire file
            byte[] fileContents = File.ReadAllBytes(file);

            MemoryStream stream = new MemoryStream(fileContents.Length);
            BinaryReader reader = new BinaryReader(stream);

            //Read entire contents into memory buffer
            stream.Position = 0;
            stream.Write(fileContents, 0, fileContents.Length);
            // Write left the position at the end of the data, so without this rewind the header
            // reads below would find nothing left to read.
            stream.Position = 0;

            //Read header. No clue what any of it does
            byte[] unknown = reader.ReadBytes(24);

            //Size of save data
            int size = reader.ReadInt32();

            //Size of compressed save data (-1 indicates uncompressed)
            int compressedSize = reader.ReadInt32();

            //Allocate buffer
            byte[] saveData = new byte[size];

            // A value of -1 takes the plain path. Any other value sends the rest of the stream,
            // starting right after the 32 header bytes, through zlib.
            if (compressedSize == -1)
            {
                //Already decompressed
                Console.WriteLine("Plain savestate found");

                stream.Read(saveData, 0, size);
            }
            else
            {
                //Compressed
                Console.WriteLine("Compressed savestate found; decompressing...");

                using (ZlibStream zInStream = new ZlibStream(stream, CompressionMode.Decompress))
                {
                    zInStream.Read(saveData, 0, size);
                }
            }

            //Close underlying stream
            stream.Close();

            int world, level, area;

            //Main loop
            while (true)
            {
                // A bad entry at any of the three prompts lands in the catch and restarts from the
                // world question, so all three numbers are asked for again.
                try
                {
                    Console.WriteLine("World number? (0-9)");
                    world = int.Parse(Console.ReadLine());

                    Console.WriteLine("Level number? (from 0)");
                    level = int.Parse(Console.ReadLine());

                    Console.WriteLine("Area number? (from 0, global)");
                    area = int.Parse(Console.ReadLine());

                    break;
                }
                catch (FormatException)
                {
                    Console.WriteLine("Bad format, try again");
                    continue;
                }
            }

            //Memory locations
            Console.WriteLine("Looking for main RAM in savestate...");

            int offset;

            //Search for "WRAM"
            for (offset = 0; offset < size; offset++)
            {
                if (saveData[offset] != 'W')
                    continue;

                if (saveData[offset + 1] != 'R')
                    continue;

                if (saveData[offset + 2] != 'A')
                    continue;

                if (saveData[offset + 3] != 'M')
                    continue;

                //Found "WRAM", skip past header
                offset += 12;
                // For example, a marker starting at 0x100 gives RAM at 0x10C, eight bytes past the
                // end of the four marker letters.
                Console.WriteLine("RAM found at 0x{0:X}", offset);
                break;
            }

            //Change RAM
            saveData[offset + 547352] = (byte)world;
            // Only the low byte of each number is stored, so 300 becomes 44 and -1 becomes 255.
            saveData[offset + 547348] = (byte)level;
            saveData[offset + 560954] = (byte)area;

            Console.WriteLine("Patched, writing output file...");

            //Write file to disk
            FileStream fs = File.Create(file);
            BinaryWriter writer = new BinaryWriter(fs);

            writer.Write(unknown);
            writer.Write(size);
            // Writing -1 as the compressed size matches the inflated body written next, so a later
            // run of this program takes the plain path.
            writer.Write(-1);
            writer.Write(saveData);

            writer.Close();
            fs.Close();

            //Run desmume
            ProcessStartInfo startInfo = new ProcessStartInfo();

            startInfo.FileName = "desmume.exe";
            startInfo.Arguments = "--load-slot 9 nsmb.nds";

            // Process.Start does not wait for the emulator to exit, so the prompt below is what
            // keeps the console open.
            Process.Start(startInfo);

            Console.WriteLine("Press any key to continue");
            Console.ReadKey();
        }
    }
}
