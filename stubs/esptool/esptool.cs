// Stand-in for Espressif's Windows esptool.exe and for the ESP32 board on the serial port, neither of
// which can be had here. It opens the port for the length of the command and keeps the board's 4 MB
// flash in a file: ESP32_FLASH names it, else esp32-flash.bin in the temp folder; a missing file
// reads as blank (0xFF). It does only what the updater asks of it: chip_id, erase_flash, write_flash.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;

namespace EsptoolStandIn
{
    internal static class Program
    {
        const int FlashSize = 0x400000;

        static int Main(string[] args)
        {
            string chip = null, port = null, command = null;
            int baud = 0;
            var rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                // The values of --before and --after are skipped and nothing is done with them, so
                // the board is never reset; esptool uses them to reset the chip into its
                // bootloader before the command and out of it afterwards.
                if (command != null) rest.Add(args[i]);
                else if (args[i] == "--chip" && i + 1 < args.Length) chip = args[++i];
                else if (args[i] == "--port" && i + 1 < args.Length) port = args[++i];
                else if (args[i] == "--baud" && i + 1 < args.Length && int.TryParse(args[i + 1], out baud)) i++;
                else if ((args[i] == "--before" || args[i] == "--after") && i + 1 < args.Length) i++;
                else command = args[i];
            }
            if (chip == null || port == null || baud <= 0 || (command != "chip_id" && command != "erase_flash" && command != "write_flash"))
                return Usage();

            var serial = new SerialPort(port, baud);
            Stream link;
            try
            {
                serial.Open();
                link = serial.BaseStream;
            }
            catch (Exception ex)
            {
                // Mono 6.8 refuses a pseudo-terminal such as a socat pty, whose modem lines newer
                // kernels answer with ENOTTY; a port that exists is then opened as a plain device.
                try
                {
                    link = new FileStream(port, FileMode.Open, FileAccess.ReadWrite);
                }
                catch
                {
                    Console.Error.WriteLine("Could not open " + port + ": " + ex.Message);
                    return 2;
                }
            }
            using (link)
            using (serial)
            {
                string flashPath = Environment.GetEnvironmentVariable("ESP32_FLASH");
                if (string.IsNullOrEmpty(flashPath))
                    flashPath = Path.Combine(Path.GetTempPath(), "esp32-flash.bin");

                if (command == "chip_id")
                {
                    // Nothing is sent over the opened port, so any port that opens answers as the
                    // chip and reports a fixed 4 MB flash, whereas esptool fails when no chip
                    // responds.
                    Console.WriteLine("Chip " + chip.ToUpperInvariant() + " answered on " + port + " at " + baud + " baud");
                    Console.WriteLine("Flash size: " + FlashSize / 0x100000 + "MB");
                    return 0;
                }
                if (command == "erase_flash")
                {
                    File.WriteAllBytes(flashPath, Blank());
                    Console.WriteLine("Erased " + FlashSize + " bytes of flash to 0xFF");
                    return 0;
                }
                return WriteFlash(rest, flashPath);
            }
        }

        static int WriteFlash(List<string> rest, string flashPath)
        {
            var offsets = new List<int>();
            var images = new List<byte[]>();
            for (int i = 0; i < rest.Count; i++)
            {
                if (rest[i] == "--compress") continue;
                // --compress and these three options are accepted and then ignored, so each image
                // is stored byte for byte; esptool compresses the transfer and may rewrite the
                // flash settings in a bootloader image's header.
                if (rest[i] == "--flash_mode" || rest[i] == "--flash_freq" || rest[i] == "--flash_size")
                {
                    i++;
                    continue;
                }
                int offset;
                if (i + 1 >= rest.Count || !rest[i].StartsWith("0x") || !int.TryParse(rest[i].Substring(2), System.Globalization.NumberStyles.HexNumber, null, out offset))
                    return Usage();
                string file = rest[++i];
                if (!File.Exists(file))
                {
                    Console.Error.WriteLine("Error: " + file + " not found; nothing written");
                    return 2;
                }
                byte[] image = File.ReadAllBytes(file);
                if ((long)offset + image.Length > FlashSize)
                {
                    Console.Error.WriteLine("Error: " + file + " (" + image.Length + " bytes at 0x" + offset.ToString("x8") + ") does not fit in the " + FlashSize + " byte flash; nothing written");
                    return 2;
                }
                offsets.Add(offset);
                images.Add(image);
            }
            if (images.Count == 0)
                return Usage();

            byte[] flash = Blank();
            if (File.Exists(flashPath))
            {
                byte[] stored = File.ReadAllBytes(flashPath);
                Array.Copy(stored, flash, Math.Min(stored.Length, FlashSize));
            }
            for (int n = 0; n < images.Count; n++)
                Array.Copy(images[n], 0, flash, offsets[n], images[n].Length);
            File.WriteAllBytes(flashPath, flash);

            byte[] readBack = File.ReadAllBytes(flashPath);
            for (int n = 0; n < images.Count; n++)
            {
                for (int k = 0; k < images[n].Length; k++)
                {
                    if (readBack[offsets[n] + k] != images[n][k])
                    {
                        Console.Error.WriteLine("Error: verify failed at 0x" + (offsets[n] + k).ToString("x8"));
                        return 3;
                    }
                }
                Console.WriteLine("Wrote " + images[n].Length + " bytes at 0x" + offsets[n].ToString("x8") + ", verified");
            }
            return 0;
        }

        static byte[] Blank()
        {
            byte[] flash = new byte[FlashSize];
            for (int i = 0; i < flash.Length; i++) flash[i] = 0xFF;
            return flash;
        }

        static int Usage()
        {
            Console.Error.WriteLine("usage: esptool --chip CHIP --port PORT --baud BAUD [--before MODE --after MODE] chip_id | erase_flash | write_flash [--compress] [--flash_mode M] [--flash_freq F] [--flash_size S] OFFSET FILE ...");
            return 2;
        }
    }
}
