/*
 * Checks BWM against one sample reply and the read command for device id 12. The frame description
 * must cut that reply whole. A single device gets its command as the return value. Several devices
 * get a null return and their command through the callback. Parsing the good reply must give its
 * id, two values and a current time, while three altered replies must give null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Velbevan.Common.Define;
using Velbevan.Server.MyLibs;
using Xunit;

namespace Velbevan.Server.MyLibs.Tests
{
    public class BWMTests
    {
        // Device 12 answers X -12.345, Y 1.5; the last byte is the additive checksum.
        private static readonly byte[] Reply = Convert.FromHexString("770D00128410123450000150009A");

        private static Item NewItem(int id, string deviceId)
        {
            return new Item() { collectDev = new CollectDev() { deviceIds = new List<ArgValueJson>() { new ArgValueJson() { ID = id, VALUE = deviceId } } } };
        }

        private static GetCommandMethodArgs NewCommandArgs()
        {
            // Gives one connection, 7, and no callback; each test adds its device type and items.
            return new GetCommandMethodArgs() { collectId = 0, comConnIds = new List<IntPtr>() { new IntPtr(7) } };
        }

        [Fact]
        public void FrameDescriptionGivesWholeFrameLength()
        {
            PacketHeadInfo3 head = BWM.GetPacketInfoMethod().Info;
            byte[] size = new ArraySegment<byte>(Reply, head.BODY_SIZE_OFFSET, head.BODY_SIZE_LEN).ToArray();

            Assert.Equal(new byte[] { 0x77 }, head.HEADTAG);
            // Head length plus the converted size must equal the reply's 14 bytes.
            Assert.Equal(Reply.Length, head.HEAD_LEN + head.PACKET_SIZE_CONVERT_METHOD(size));
        }

        [Fact]
        public void OneDeviceGetsItsReadCommand()
        {
            GetCommandMethodArgs args = NewCommandArgs();
            args.deviceType = DeviceType.SignalDevice;
            args.curItem = NewItem(0, "12");

            List<byte[]> commands = new BWM().GetCommandMethod(args);

            // The last byte, 1B, equals the low byte of 05+00+12+04.
            Assert.Equal(Convert.FromHexString("77050012041B"), Assert.Single(commands));
        }

        [Fact]
        public async Task SeveralDevicesGetTheirCommandsThroughTheCallback()
        {
            TaskCompletionSource<List<byte[]>> sent = new TaskCompletionSource<List<byte[]>>();
            GetCommandMethodArgs args = NewCommandArgs();
            args.deviceType = DeviceType.MultipleDevice;
            args.delegateedItems = new List<Item>() { NewItem(1, "12") };
            args.sendCommandCb = (conns, commands) => sent.TrySetResult(commands);

            // The test waits at most 5 s for the callback.
            Assert.Null(new BWM().GetCommandMethod(args));
            List<byte[]> got = await sent.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(Convert.FromHexString("77050012041B"), Assert.Single(got));
        }

        [Fact]
        public void NoConnectionGivesNoCommand()
        {
            GetCommandMethodArgs args = NewCommandArgs();
            args.comConnIds.Clear();
            args.deviceType = DeviceType.SignalDevice;
            args.curItem = NewItem(0, "12");

            Assert.Null(new BWM().GetCommandMethod(args));
        }

        [Fact]
        public void ReplyGivesDeviceIdAnglesAndTime()
        {
            ParseDataJson data = Assert.Single(BWM.GetParseDataMethod(new GetParseDataMethodArgs() { datas = Reply }));

            // The id comes back as 0012, not the 12 used to build the command.
            Assert.Equal("0012", Assert.Single(data.DEVICEID).VALUE);
            Assert.Equal(new[] { "-12.345", "1.5" }, data.DATAVALUE.ConvertAll(v => v.VALUE));
            // COLTIME must lie within 60 s of the current Unix time in milliseconds.
            Assert.InRange((long)data.COLTIME - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), -60000, 60000);
        }

        [Fact]
        public void ProcessingHandsParsedDataOn()
        {
            ParseDataJson data = BWM.GetParseDataMethod(new GetParseDataMethodArgs() { datas = Reply })[0];

            // The very instance passed in must come back.
            Assert.Same(data, new BWM().GetProcessParseDataMethod(new GetProcessParseDataMethodArgs() { parseData = data }));
        }

        [Theory]
        [InlineData("770D00128410123450000150009B")] // wrong checksum
        [InlineData("770D00128510123450000150009B")] // function code 0x85
        [InlineData("770D0012841A12345000015000A4")] // digit A in X
        public void BadReplyGivesNoData(string hex)
        {
            // Only the first case breaks the checksum. The others raise the last byte by as much
            // as the changed byte, 9A to 9B and 9A to A4, so each fails on its named fault alone.
            Assert.Null(BWM.GetParseDataMethod(new GetParseDataMethodArgs() { datas = Convert.FromHexString(hex) }));
        }
    }
}
