// Does the server's part: builds the read commands for the device ids given as arguments, then
// cuts the sensor's replies, typed on standard input as hex, into frames and parses them.
using System;
using System.Collections.Generic;
using System.Threading;
using Velbevan.Common.Define;
using Velbevan.Server.MyLibs;

namespace Velbevan.Server.Example
{
    public class Program
    {
        /// <summary>
        /// Main shares one BWM and one frame description across its steps: build commands for the
        /// ids in args, cut and parse the hex replies from standard input until it ends, then, with
        /// several ids, wait for the callback to report them sent.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: dotnet run --project example -- DEVICEID [DEVICEID ...] < replies.hex");
                return;
            }
            // The tag, size offset, size length and head length read here drive all the frame
            // cutting below.
            PacketHeadInfo3 head = BWM.GetPacketInfoMethod().Info;
            Console.WriteLine("Frame: tag {0}, size offset {1}, size length {2}, head length {3}",
                BitConverter.ToString(head.HEADTAG), head.BODY_SIZE_OFFSET, head.BODY_SIZE_LEN, head.HEAD_LEN);

            BWM bwm = new BWM();
            // The callback bumps this count with Interlocked and the final wait reads it with
            // Volatile.Read, so the count holds even if the callback runs on another thread.
            int sent = 0;
            GetCommandMethodArgs commandArgs = new GetCommandMethodArgs()
            {
                collectId = 0,
                comConnIds = new List<IntPtr>() { new IntPtr(1) },
                sendCommandCb = (conns, commands) =>
                {
                    foreach (byte[] command in commands)
                    {
                        Console.WriteLine("Sent on connection {0}: {1}", conns[0], Hex(command));
                        Interlocked.Increment(ref sent);
                    }
                }
            };
            // One id, as in 12, makes a single-device request whose item has ID 0. Several ids, as
            // in 12 13, make a multiple-device request with one item of ID 1 per id.
            if (args.Length == 1)
            {
                commandArgs.deviceType = DeviceType.SignalDevice;
                commandArgs.curItem = NewItem(0, args[0]);
            }
            else
            {
                commandArgs.deviceType = DeviceType.MultipleDevice;
                commandArgs.delegateedItems = new List<Item>();
                foreach (string id in args)
                {
                    commandArgs.delegateedItems.Add(NewItem(1, id));
                }
            }
            List<byte[]> returned = bwm.GetCommandMethod(commandArgs);
            // The result may be null; in the multiple-device case the commands come through the
            // callback instead.
            Console.WriteLine(returned == null ? "No command returned" : "Command: " + string.Join(", ", returned.ConvertAll(Hex)));

            // Bytes carry over between input lines, so a frame split across lines is joined before
            // it is cut.
            List<byte> stream = new List<byte>();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Convert.FromHexString throws a FormatException on an odd count of digits or any
                // non-hex character left after the spaces are dropped.
                stream.AddRange(Convert.FromHexString(line.Replace(" ", "")));
                while (true)
                {
                    // Bytes before the tag belong to no frame.
                    while (stream.Count > 0 && stream[0] != head.HEADTAG[0])
                    {
                        stream.RemoveAt(0);
                    }
                    // The size field must be wholly buffered before it can be read; otherwise wait
                    // for the next line.
                    if (stream.Count < head.BODY_SIZE_OFFSET + head.BODY_SIZE_LEN)
                    {
                        break;
                    }
                    // The size is read at BODY_SIZE_OFFSET counted from the tag, and the frame is
                    // HEAD_LEN plus the body size it gives.
                    int length = head.HEAD_LEN + head.PACKET_SIZE_CONVERT_METHOD(
                        stream.GetRange(head.BODY_SIZE_OFFSET, head.BODY_SIZE_LEN).ToArray());
                    if (stream.Count < length)
                    {
                        break;
                    }
                    // Each whole frame is parsed and removed, then the loop looks for another in
                    // what remains.
                    Parse(bwm, stream.GetRange(0, length).ToArray());
                    stream.RemoveRange(0, length);
                }
            }

            // Several devices' commands go out through the callback 10 s apart.
            while (args.Length > 1 && Volatile.Read(ref sent) < args.Length)
            {
                // Polls every 100 ms until one command per id has been counted. With a single id
                // the condition fails at once.
                Thread.Sleep(100);
            }
        }

        private static void Parse(BWM bwm, byte[] frame)
        {
            List<ParseDataJson> parsed = BWM.GetParseDataMethod(new GetParseDataMethodArgs() { datas = frame });
            if (parsed == null)
            {
                Console.WriteLine("Frame {0} gave no data", Hex(frame));
                return;
            }
            foreach (ParseDataJson item in parsed)
            {
                ParseDataJson data = bwm.GetProcessParseDataMethod(new GetProcessParseDataMethodArgs() { parseData = item });
                Console.WriteLine("DATAID {0}, COLTIME {1}, device {2}", data.DATAID, data.COLTIME, data.DEVICEID[0].VALUE);
                foreach (ArgValueJson value in data.DATAVALUE)
                {
                    Console.WriteLine("  value {0}: {1}", value.ID, value.VALUE);
                }
            }
        }

        private static Item NewItem(int id, string deviceId)
        {
            return new Item() { collectDev = new CollectDev() { deviceIds = new List<ArgValueJson>() { new ArgValueJson() { ID = id, VALUE = deviceId } } } };
        }

        private static string Hex(byte[] bytes)
        {
            // Turns 77-05-00 into 77 05 00.
            return BitConverter.ToString(bytes).Replace("-", " ");
        }
    }
}
