using System;
using Excel2TLVAPI.Common;
using Xunit;

namespace Excel2TLVAPI.Tests
{
    public class TLVTests
    {
        [Fact]
        public void TagPaths_NestEachTag_ValuesAreFoundInsideConstructedItems_AndShortDataIsRefused()
        {
            // A device setting is written under its OID path and read back from the reply.
            string setting = TLV.buildTagString("E1.E2.C3", "0102");
            Assert.Equal("E106" + "E204" + "C3020102", setting);
            Assert.Equal("0102", TLV.getTagValue(TLV.parseTLVData(Convert.FromHexString(setting)), "C3"));
            Assert.Null(TLV.getTagValue(TLV.parseTLVData(setting), "C4"));

            // Lengths over 127 take the long BER form both ways.
            string longValue = new string('A', 2 * 200);
            TLV parsed = TLV.parseTLVData(new TLV("DF0E", longValue).ToString())[0];
            Assert.Equal("DF0E", parsed.Tag);
            Assert.Equal(200, parsed.Len);

            Assert.Throws<Exception>(() => TLV.parseTLVData("9F0205000001"));
        }
    }
}
