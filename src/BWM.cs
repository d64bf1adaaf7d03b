/*
 * Frames and parses a small byte protocol. Packets start with head tag 0x77 and a one-byte body
 * length. Command building handles only collectId 0. For a single device it returns one 6-byte
 * request frame. For multiple devices it sends one frame per delegated item in the background
 * through the caller's callback and returns null. Parsing accepts only frames with function code
 * 0x84 and a matching checksum. It turns two 4-byte fields into signed decimals, tagged with the
 * device id from bytes 2–3 and the current UTC time in milliseconds.
 */
using Velbevan.Common.Define;
using Velbevan.Tools;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Velbevan.Server.MyLibs
{
    public class BWM
    {

        /// <summary>
        /// 协议配订数据头
        /// </summary>
        /// <returns></returns>
        public static PacketHeadInfo GetPacketInfoMethod()
        {
            // The header is one tag byte, with the body size held in the single byte at offset 1
            // and converted by Define.ByteToInt_0.
            PacketHeadInfo3 packetHeadInfo = new PacketHeadInfo3();
            packetHeadInfo.HEADTAG = new byte[] { 0x77 };
            packetHeadInfo.BODY_SIZE_OFFSET = 1;
            packetHeadInfo.BODY_SIZE_LEN = 1;
            packetHeadInfo.HEAD_LEN = 1;
            packetHeadInfo.PACKET_SIZE_CONVERT_METHOD = Define.ByteToInt_0;
            return new PacketHeadInfo(packetHeadInfo);
        }

        /// <summary>
        /// 产生命令
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>

        public List<byte[]> GetCommandMethod(GetCommandMethodArgs args)
        {
            List<byte[]> commands = null;
            //采控器
            if (args.collectId == 0)
            {
                // Returning here stops any command from being built or scheduled.
                if (args.comConnIds == null || args.comConnIds.Count == 0)
                {
                    Logger.Instence.Debug("no connect avaliable!");
                    return null;
                }
                else
                {
                    // This can be null even after commands were queued for background sending, as
                    // in the multiple-device case.
                    commands = GetCollectCommand(args);
                }
            }
            else
            {
                Logger.Instence.Debug("Collect Id:{0} UnKnown", args.collectId);
            }

            return commands;
        }

        /// <summary>
        /// 解析数据
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static List<ParseDataJson> GetParseDataMethod(GetParseDataMethodArgs args)
        {
            byte[] datas = args.datas;
            // Five bytes are the minimum needed so that index 4, the function code, can be read.
            if (datas.Length < 5)
            {
                Logger.Instence.Debug("Data len:{0} too Small", datas.Length);
                return null;
            }
            //倾斜
            if (datas[4] != 0x84)
            {
                return null;
            }
            // The checksum covers bytes 1 through Length-2, skipping the head tag and the checksum
            // byte itself, which is the same span GetCollectCommand uses when building a frame.
            byte addCheck = StrTool.CalculateAdd(args.datas, 1, args.datas.Length - 2);

            if (addCheck != datas[datas.Length - 1])
            {
                Logger.Instence.Debug("Add Check Error calc:[{0}] rec:[{1}]",
                    addCheck, datas[datas.Length - 1]);
                return null;
            }

            // Bytes 2 and 3 become a hex string, so 0x12 and 0x34 give "1234", matching how
            // GetCollectCommand encodes the id.
            string deviceId = BitConverter.ToString(datas, 2, 2).Replace("-", "");
            // Milliseconds since the Unix epoch in UTC, taken at parse time rather than from the
            // frame.
            TimeSpan span = (DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, 0));
            ulong colTime = Convert.ToUInt64(span.TotalMilliseconds);
            List<ParseDataJson> ret = new List<ParseDataJson>();
            List<ArgValueJson> devIds = new List<ArgValueJson>();
            devIds.Add(new ArgValueJson() { ID = 1, VALUE = deviceId });

            int type = 0;
            List<ArgValueJson> parseValue = null;
            if (datas[4] == 0x84)
            {
                type = 0;
                parseValue = GetParseCollectValue(datas);

            }
            if (parseValue == null)
            {
                Logger.Instence.Debug("Function Code[{0}] Unknown",
                    BitConverter.ToString(datas, 4, 1));
                return null;
            }

            ret.Add(new ParseDataJson() { DATAID = type, COLTIME = colTime, DATAVALUE = parseValue, DEVICEID = devIds });
            return ret;
        }


        /// <summary>
        /// 协调器应访测量器请求数据加工
        /// </summary>
        /// <param name="args">Item,里面有堆采控参数</param>
        /// <returns></returns>
        public ParseDataJson GetProcessParseDataMethod(GetProcessParseDataMethodArgs args)
        {
            return args.parseData;
        }




        private List<byte[]> GetCollectCommand(GetCommandMethodArgs args)
        {
            List<byte[]> retComs = new List<byte[]>();
            //单通道直接返回，所有通道群发
            if (args.deviceType == DeviceType.SignalDevice)
            {
                // A single device is looked up with id 0.
                string collectDevId = Define.GetValueFromId(args.curItem.collectDev.deviceIds, 0);
                retComs.Add(GetCollectCommand(collectDevId));
            }
            else if (args.deviceType == DeviceType.MultipleDevice)
            {
                if (args.delegateedItems.Count == 0)
                {
                    return null;
                }
                foreach (Item item in args.delegateedItems)
                {
                    // Each delegated item is looked up with id 1.
                    string collectDevId = Define.GetValueFromId(item.collectDev.deviceIds, 1);
                    retComs.Add(GetCollectCommand(collectDevId));
                }
                // The frames go out through the callback, and null is returned so the caller has
                // nothing left to send itself.
                asyncDelaySendCommand(args.sendCommandCb, args.comConnIds, retComs);

                return null;
            }
            else
            {
                Logger.Instence.Debug("CollectCommand DeviceType:{0} Unknown", args.deviceType);
                return null;
            }
            return retComs;
        }

        private static byte[] GetCollectCommand(string deviceId)
        {
            // Layout: tag, length 5, two id bytes, function 0x04, checksum. For example, id "12"
            // pads to "0012", giving bytes[2]=0x00 and bytes[3]=0x12. Ids longer than four
            // characters keep only the first four, and non-hex characters make Convert.ToByte
            // throw.
            byte[] bytes = new byte[] { 0x77, 5, 0x00, 0x00, 0x04, 0x00 };
            string tstrId = deviceId.PadLeft(4, '0');
            bytes[2] = Convert.ToByte(tstrId.Substring(0, 2), 16);
            bytes[3] = Convert.ToByte(tstrId.Substring(2, 2), 16);
            byte addCheck = StrTool.CalculateAdd(bytes, 1, 4);
            bytes[5] = addCheck;
            return bytes;
        }


        private static List<ArgValueJson> GetParseCollectValue(byte[] data)
        {
            List<ArgValueJson> retValues = new List<ArgValueJson>();
            // Needs 5 header bytes plus two 4-byte values.
            if (data.Length < 13)
            {
                Logger.Instence.Debug("Data len:{0} too Small", data.Length);
                return null;
            }
            // Bytes 0x10 0x12 0x34 0x50 give "10123450". Character 0 is the sign, characters 1–3
            // are the integer part (12), characters 4–6 are thousandths (345), and the last digit
            // is ignored, so the result is -12.345.
            string firstValue = BitConverter.ToString(data, 5, 4).Replace("-", "");
            string secondValue = BitConverter.ToString(data, 9, 4).Replace("-", "");
            short firstInt, firstFrac, secondInt, secondFrac;
            // A hex letter A–F in any of these slices makes short.TryParse fail, and the whole
            // frame is rejected.
            if (!short.TryParse(firstValue.Substring(1, 3), out firstInt)
                || !short.TryParse(firstValue.Substring(4, 3), out firstFrac)
                || !short.TryParse(secondValue.Substring(1, 3), out secondInt)
                || !short.TryParse(secondValue.Substring(4, 3), out secondFrac))
            {
                Logger.Instence.Debug("Value [{0}] [{1}] Invalid", firstValue, secondValue);
                return null;
            }
            double firstNum = (firstInt + (firstFrac / 1000.0));
            double secondNum = (secondInt + (secondFrac / 1000.0));
            // Only a leading "1" negates the value; any other leading digit leaves it positive.
            if (firstValue.StartsWith("1"))
            {
                firstNum = firstNum * -1;
            }
            if (secondValue.StartsWith("1"))
            {
                secondNum = secondNum * -1;
            }
            // ToString uses the current culture, so the decimal separator can vary.
            retValues.Add(new ArgValueJson() { ID = 1, VALUE = firstNum.ToString() });
            retValues.Add(new ArgValueJson() { ID = 2, VALUE = secondNum.ToString() });
            return retValues;
        }



        static private void asyncDelaySendCommand(GetCommandMethodArgs.SendCommandCallBack SendHandle, List<IntPtr> conns, List<byte[]> commands)
        {
            // The sending is not awaited, so the caller returns at once. Each frame is sent alone,
            // followed by a 10-second wait, so three frames are sent about 0, 10 and 20 seconds
            // after scheduling.
            Task.Factory.StartNew(async () =>
            {
                foreach (byte[] command in commands)
                {
                    SendHandle?.Invoke(conns, new List<byte[]>() { command });
                    await Task.Delay(10000);
                }
            });
        }
    }
}
