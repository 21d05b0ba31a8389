/*
 * Drives the IO-Link master-side and device-side commands of ProtocolCommunicator against an
 * iqLink DeviceStandIn. It also checks the conversions of IOLData between text and bytes, and that
 * an IQRC4Encoder key round-trips. xUnit creates a new instance of the class for each test, so
 * every test gets its own DeviceStandIn and connected Communicator from the constructor, and
 * Dispose closes both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.galnoria.iqFirmwareUpdate.Shared.Bootloader;
using com.galnoria.iqFirmwareUpdate.Shared.Communication;
using com.galnoria.iqFirmwareUpdate.Shared.IoLink;
using com.galnoria.iqFirmwareUpdate.Stubs;
using Xunit;

namespace com.galnoria.iqFirmwareUpdate.Tests
{
    public class IOLinkTests : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the DeviceStandIn is already
        /// listening when the Communicator connects.
        /// </summary>
        private readonly DeviceStandIn _standIn = new DeviceStandIn(0, iqLink: true);
        private readonly Communicator _communicator;
        private readonly ProtocolCommunicator _gadget;

        public IOLinkTests()
        {
            _communicator = new Communicator(TestGadget.Ethernet(_standIn));
            _gadget = _communicator.ProtocolCommunicator;
        }

        public void Dispose()
        {
            // The Communicator is disposed first, so the connection closes while the DeviceStandIn
            // is still there.
            _communicator.Dispose();
            _standIn.Dispose();
        }

        [Fact]
        public void MasterSetsItsModeAndReadsAndWritesObjectData()
        {
            // After setOperMode(Operate) the master status reports state Operate. getMstStatus
            // fills the list it is given with process input data; an empty list is passed here.
            _gadget.setOperMode(IQMstMode.Operate);
            Assert.Equal(IQMstState.Operate, _gadget.getMstStatus(new List<byte>()).state);

            // Object data written to index 0x0040 reads back unchanged. Index 0x0041 holds
            // nothing, so ReadOD throws with the ISDU error code and its text in the message.
            _gadget.WriteOD(0x0040, 2, new List<byte> { 0xCA, 0xFE });
            Assert.Equal(new byte[] { 0xCA, 0xFE }, _gadget.ReadOD(0x0040, 2));

            var error = Assert.ThrowsAny<Exception>(() => _gadget.ReadOD(0x0041, 0));
            Assert.Equal("IO-Link ISDU error 0x8011 (Index not available)", error.Message);
        }

        [Fact]
        public void DeviceSideAnswersTheMaster()
        {
            var pdIn = new List<byte>();
            // Process input data set with setPDIn comes back to the master through the list passed
            // to getMstStatus.
            _gadget.setPDIn(false, new List<byte> { 1, 2, 3 });
            _gadget.getMstStatus(pdIn);
            Assert.Equal(new byte[] { 1, 2, 3 }, pdIn);

            var pdOut = new List<byte>();
            // Data from setPDOut arrives through getDevStatus, whose isODReq stays false until the
            // master sends an object-data request.
            _gadget.setPDOut(new List<byte> { 9, 8 });
            Assert.False(_gadget.getDevStatus(pdOut).isODReq);
            Assert.Equal(new byte[] { 9, 8 }, pdOut);

            // A master WriteOD to index 0x1234, subindex 5, shows up on the device side as a
            // pending request; getODRequest returns it with type, index, subindex and data intact.
            _gadget.WriteOD(0x1234, 5, new List<byte> { 0x77 });
            Assert.True(_gadget.getDevStatus(pdOut).isODReq);
            var request = _gadget.getODRequest();
            Assert.Equal((IQODReqType.Write, (ushort)0x1234, (byte)5), (request.Type, request.Index, request.SubIndex));
            Assert.Equal(new byte[] { 0x77 }, request.Data);

            var sent = new IOLEvent { Instance = IOLEventInstance.AL, Source = IOLEventSource.Local, Type = IOLEventType.Warning, Mode = IOLEventMode.Appears, Code = 0x8C10 };
            // An event sent by the device sets isEvent in the master status, and readEvent returns
            // it with every field unchanged.
            _gadget.sendEvent(sent);
            Assert.True(_gadget.getMstStatus(pdIn).isEvent);
            var read = _gadget.readEvent();
            Assert.Equal((sent.Instance, sent.Source, sent.Type, sent.Mode, sent.Code), (read.Instance, read.Source, read.Type, read.Mode, read.Code));

            _gadget.SetISDUValue(0x0050, 1, new List<byte> { 4, 5 });
            Assert.Equal(new byte[] { 4, 5 }, _gadget.GetISDUValue(0x0050, 1));
            // The first two bytes of this record are the index, low byte first, so 0x0C, 0x01 give
            // 0x010C. GetISDU returns the record behind a length byte, 4 here, and ReadOD of
            // subindex 0 yields the last byte, 0x55.
            var isdu = new List<byte> { 0x0C, 0x01, 0x00, 0x55 };
            _gadget.addISDU(isdu);
            Assert.Equal(new byte[] { 4 }.Concat(isdu), _gadget.GetISDU(0x010C));
            Assert.Equal(new byte[] { 0x55 }, _gadget.ReadOD(0x010C, 0));
            // Once all ISDUs are removed, reading the same index fails.
            _gadget.removeAllISDU();
            Assert.ThrowsAny<Exception>(() => _gadget.ReadOD(0x010C, 0));

            _gadget.writeDirectMode(new List<byte> { 0x42 });
            Assert.Equal(new byte[] { 0x42 }, _gadget.readDirectMode());
        }

        /// <summary>
        /// Each type turns text into HexArrData and formats it back into the same text. arr is
        /// decimal bytes joined by colons, so 26:43 is 0x1A, 0x2B. hex is one number stored high
        /// byte first. uint16 4660 is 0x12, 0x34. int8 -2 is two's complement 0xFE, and Bool True
        /// is 0xFF.
        /// </summary>
        [Theory]
        [InlineData(IOLDataType.hexar, "1A:2B", new byte[] { 0x1A, 0x2B })]
        [InlineData(IOLDataType.arr, "26:43", new byte[] { 0x1A, 0x2B })]
        [InlineData(IOLDataType.hex, "0x1A2B", new byte[] { 0x1A, 0x2B })]
        [InlineData(IOLDataType.bin, "00000101:11111111", new byte[] { 0x05, 0xFF })]
        [InlineData(IOLDataType.str, "abc", new byte[] { 0x61, 0x62, 0x63 })]
        [InlineData(IOLDataType.Bool, "True", new byte[] { 0xFF })]
        [InlineData(IOLDataType.uint16, "4660", new byte[] { 0x12, 0x34 })]
        [InlineData(IOLDataType.int8, "-2", new byte[] { 0xFE })]
        public void ParameterValuesGoBetweenTextAndBytes(IOLDataType type, string text, byte[] bytes)
        {
            var value = new IOLData();
            value.SetDataFromString(type, text);

            Assert.False(value.IsError);
            Assert.Equal(bytes, value.HexArrData);
            Assert.Equal(text, value.GetDataString(type));
        }

        [Fact]
        public void FixedLengthPadsShortValuesAndRejectsLongOnes()
        {
            // With FixedByteLength 4, the numeric value 4660 is padded with zeros in front: 0x1234
            // becomes 00 00 12 34.
            var value = new IOLData { FixedByteLength = 4 };
            value.SetDataFromString(IOLDataType.uint16, "4660");
            Assert.Equal(new byte[] { 0, 0, 0x12, 0x34 }, value.HexArrData);

            // One byte cannot hold 0x1234, so IsError is set.
            value.FixedByteLength = 1;
            value.SetDataFromString(IOLDataType.uint16, "4660");
            Assert.True(value.IsError);

            // A string shorter than the fixed length still reads back as the same text.
            value.FixedByteLength = 4;
            value.SetDataFromString(IOLDataType.str, "ab");
            Assert.Equal("ab", value.GetDataString(IOLDataType.str));
        }

        [Fact]
        public void Rc4KeyReadsBackAndDecryptsWhatItEncrypted()
        {
            var encoder = new IQRC4Encoder();
            // The text from SaveKeyDataToString rebuilds the same key bytes and the same x and y
            // state.
            var copy = new IQRC4Encoder(encoder.SaveKeyDataToString());
            Assert.Equal(encoder.Key, copy.Key);
            Assert.Equal((encoder.getX, encoder.getY), (copy.getX, copy.getY));

            var plain = Enumerable.Range(0, 100).Select(i => (byte)i).ToList();
            var buffer = plain.ToList();
            // rc4 changes the buffer in place. Running it a second time from the same key and
            // state restores the plain bytes, because RC4 XORs the data with a keystream that
            // depends only on those.
            new IQRC4Encoder(encoder.Key, encoder.getX, encoder.getY).rc4(buffer);
            Assert.NotEqual(plain, buffer);
            copy.rc4(buffer);
            Assert.Equal(plain, buffer);
        }
    }
}
