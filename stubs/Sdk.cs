// Stand-in for the SDK of the data-collection server that loads the plug-in, which can't be had
// here: only the members that src/BWM.cs uses.
using System;
using System.Collections.Generic;

namespace Velbevan.Common.Define
{
    public class ArgValueJson
    {
        public int ID;
        public string VALUE;
    }

    public class ParseDataJson
    {
        public int DATAID;
        public ulong COLTIME;
        public List<ArgValueJson> DATAVALUE;
        public List<ArgValueJson> DEVICEID;
    }

    /// <summary>
    /// How the server cuts frames out of the byte stream
    /// </summary>
    public class PacketHeadInfo3
    {
        public byte[] HEADTAG;
        public int BODY_SIZE_OFFSET;
        public int BODY_SIZE_LEN;
        public int HEAD_LEN;
        /// <summary>
        /// Turns the size bytes into the body size; the frame is HEAD_LEN plus that long
        /// </summary>
        public Func<byte[], int> PACKET_SIZE_CONVERT_METHOD;
    }

    public class PacketHeadInfo
    {
        public PacketHeadInfo(PacketHeadInfo3 info)
        {
            Info = info;
        }

        public PacketHeadInfo3 Info { get; }
    }

    public static class Define
    {
        /// <summary>
        /// The size bytes, most significant first, as an int
        /// </summary>
        public static int ByteToInt_0(byte[] bytes)
        {
            int value = 0;
            foreach (byte b in bytes)
            {
                value = (value << 8) | b;
            }
            return value;
        }

        /// <summary>
        /// The VALUE whose ID is id, or null
        /// </summary>
        public static string GetValueFromId(List<ArgValueJson> values, int id)
        {
            return values.Find(v => v.ID == id)?.VALUE;
        }
    }

    public enum DeviceType
    {
        SignalDevice,
        MultipleDevice
    }

    public class CollectDev
    {
        public List<ArgValueJson> deviceIds;
    }

    public class Item
    {
        public CollectDev collectDev;
    }

    public class GetCommandMethodArgs
    {
        public delegate void SendCommandCallBack(List<IntPtr> conns, List<byte[]> commands);

        public int collectId;
        public List<IntPtr> comConnIds;
        public DeviceType deviceType;
        public Item curItem;
        public List<Item> delegateedItems;
        public SendCommandCallBack sendCommandCb;
    }

    public class GetParseDataMethodArgs
    {
        public byte[] datas;
    }

    public class GetProcessParseDataMethodArgs
    {
        public ParseDataJson parseData;
    }
}

namespace Velbevan.Tools
{
    public class Logger
    {
        public static readonly Logger Instence = new Logger();

        public void Debug(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }
    }

    public static class StrTool
    {
        /// <summary>
        /// The low byte of the sum of count bytes from offset
        /// </summary>
        public static byte CalculateAdd(byte[] data, int offset, int count)
        {
            int sum = 0;
            for (int i = offset; i < offset + count; i++)
            {
                sum += data[i];
            }
            return (byte)sum;
        }
    }
}
