// Stand-in for the alarm/GSM controller, a device that can't be had here. It does the device's
// side of MainThread's protocol on one end of a pseudo-terminal pair (socat), whose other end the
// program opens as its serial port, and prints each step on standard output.
// Usage: mono Device.exe PTY
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    static class Device
    {
        // Where each of the write's fields 1 to 13 stands in the 1686-byte image that "o" sends.
        static readonly int[] fieldOffsets = { 0, 16, 32, 48, 64, 80, 96, 100, 108, 110, 111, 623, 1135 };
        static readonly byte[] image = new byte[1686];
        static readonly BlockingCollection<int> received = new BlockingCollection<int>();
        static FileStream output;

        static void Main(string[] args)
        {
            FileStream input = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            output = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            string[] numbers = { "112", "601234567", "602345678", "", "", "*101#" };
            for (int i = 0; i < 6; i++)
            {
                Encoding.ASCII.GetBytes(numbers[i], 0, numbers[i].Length, image, i * 16);
            }
            byte[] settings = { 0x0F, 0x03, 0xFF, 0x00, 0x00, 0x64, 0x03, 0xE8, 0x75, 0x30, 0xFF, 0xFF, 0x12, 0x34, 0x01 };
            settings.CopyTo(image, 96);
            for (int i = 111; i < 1647; i++)
            {
                image[i] = (byte)(i * 7);
            }

            Thread reader = new Thread(delegate ()
            {
                int b;
                while ((b = input.ReadByte()) >= 0) received.Add(b);
            });
            reader.IsBackground = true;
            reader.Start();

            while (true)
            {
                Console.WriteLine("not connected: sending 0x0A");
                int b = -1;
                while (b != 'a')
                {
                    if (!received.TryTake(out b, 500)) send(0x0A);
                }
                send(0x62);
                Console.WriteLine("connected");
                while ((b = received.Take()) != 0xFF)
                {
                    if (b == 'o')
                    {
                        output.Write(image, 0, image.Length);
                        output.Flush();
                        Console.WriteLine("sent the image");
                    }
                    else if (b == 'z')
                    {
                        receiveSettings();
                    }
                    else if (b >= '1' && b <= '9')
                    {
                        Console.WriteLine("learning remote in slot " + (char)b);
                    }
                }
                Console.WriteLine("disconnected");
            }
        }

        static void send(byte b)
        {
            output.WriteByte(b);
            output.Flush();
        }

        /// <summary>
        /// Answers a field's header, 0x0A and a length, with 0x61, and returns the length.
        /// </summary>
        static int readHeader()
        {
            received.Take();
            int length = received.Take();
            send(0x61);
            return length;
        }

        static void receiveSettings()
        {
            byte[][] fields = new byte[13][];
            int sum = 0;
            for (int f = 0; f < 13; f++)
            {
                int length = readHeader();
                // The pages' header says 0xFF, but 512 bytes follow.
                if (f >= 10) length = 512;
                fields[f] = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    fields[f][i] = (byte)received.Take();
                    sum += fields[f][i];
                }
                Console.WriteLine("received field " + (f + 1));
            }
            readHeader();
            int checksum = received.Take();
            if ((sum & 0xFF) != checksum)
            {
                send(0x65);
                Console.WriteLine("checksum mismatch: kept the image");
                return;
            }
            for (int f = 0; f < 13; f++)
            {
                if (f < 6) Array.Clear(image, fieldOffsets[f], 16);
                Array.Copy(fields[f], 0, image, fieldOffsets[f], Math.Min(fields[f].Length, f < 6 ? 16 : fields[f].Length));
            }
            send(0x61);
            Console.WriteLine("stored numbers: " + string.Join("|", fields.Take(6).Select(n => Encoding.ASCII.GetString(n).TrimEnd('\0'))));
            Console.WriteLine("stored masks: " + string.Join(" ", fields[6]));
            Console.WriteLine("stored limits: " + string.Join(" ", Enumerable.Range(0, 4).Select(i => (fields[7][2 * i] << 8) | fields[7][2 * i + 1])));
            Console.WriteLine("stored config: " + string.Join(" ", fields[8]) + ", language: " + fields[9][0]);
        }
    }
}
