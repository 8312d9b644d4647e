/*
 * Unit tests of three codecs with no app running: the Base64 codec with its default and keyed
 * alphabets, parsing of SOCKS5 and Shadowsocks connect headers with the replies written back, and
 * a header map whose names ignore case. Each test builds its input bytes by hand and compares
 * against a reference result built in the test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SolvoMex.AndroidCore;
using Xunit;

namespace SolvoMex.Tests
{
    public class LibBase64Tests
    {
        /// <summary>
        /// A 64-character alphabet whose order replaces the standard one.
        /// </summary>
        const string RelayKey = "HwVG5hPTnQRElSp3/O7XvxA0dscat26gbo8jCqDI4Wr9NZJU+ufKLeFiyzY1mkMB";

        [Theory]
        [InlineData("")]
        [InlineData("a")]
        [InlineData("ab")]
        [InlineData("abc")]
        [InlineData("http://game.example/api?x=1")]
        public void DefaultAlphabetMatchesStandardBase64(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            // Base64Encode returns a char array; "a" gives "YQ==", the same as Convert.
            var encoded = new string(new LibBase64().Base64Encode(bytes));
            Assert.Equal(Convert.ToBase64String(bytes), encoded);
            // The empty case only checks encoding; decoding empty input is left out.
            if (encoded.Length > 0)
            {
                Assert.Equal(bytes, new LibBase64().Base64Decode(encoded));
            }
        }

        [Fact]
        public void KeyAlphabetMapsEachSixBitValueToItsKeyCharacter()
        {
            var codec = new LibBase64(RelayKey);
            var bytes = Encoding.UTF8.GetBytes("https://game.example/rest/a?b=1");
            var standard = Convert.ToBase64String(bytes);
            const string std = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
            var expected = new StringBuilder();
            // Maps each standard output character through its index: a standard 'A' (index 0)
            // becomes the key's first character, '/' (index 63) its last, and '=' padding stays as
            // it is.
            foreach (var c in standard)
            {
                expected.Append(c == '=' ? '=' : RelayKey[std.IndexOf(c)]);
            }

            var encoded = new string(codec.Base64Encode(bytes));
            Assert.Equal(expected.ToString(), encoded);
            Assert.Equal(bytes, codec.Base64Decode(encoded));
        }

        [Fact]
        public void KeyOfWrongLengthIsRefused()
        {
            // Three characters instead of 64 throw; Assert.Throws demands exactly the base
            // Exception type, not a subclass.
            Assert.Throws<Exception>(() => new LibBase64("ABC"));
        }
    }

    public class Socks5ClientInfoTests
    {
        [Fact]
        public void DomainConnectRequestIsParsedAndAnswered()
        {
            var request = new MemoryStream();
            // The greeting: version 5, one method offered, method 0 (no authentication).
            request.Write(new byte[] { 0x05, 0x01, 0x00 }, 0, 3);
            var name = Encoding.ASCII.GetBytes("Game.Example");
            // Connect request: version 5, command 1 (connect), reserved 0, address type 3
            // (domain), then the name's length and its bytes.
            request.Write(new byte[] { 0x05, 0x01, 0x00, 0x03, (byte)name.Length }, 0, 5);
            request.Write(name, 0, name.Length);
            // The port in network order: 0x01BB is 443.
            request.Write(new byte[] { 0x01, 0xBB }, 0, 2);
            request.Position = 0;
            var reply = new MemoryStream();

            var info = new Socks5ClientInfo();
            Assert.True(info.Load(Socks5ClientInfo.ClientType.Socks5, request, reply));

            Assert.Equal("Game.Example", info.ConnectAddress);
            Assert.Equal(443, info.ConnectPort);
            var expected = new MemoryStream();
            // The reply is the method choice 05 00, then a success reply 05 00 00 echoing the
            // domain address; the two port bytes after it are only counted, not compared.
            expected.Write(new byte[] { 0x05, 0x00, 0x05, 0x00, 0x00, 0x03, (byte)name.Length }, 0, 7);
            expected.Write(name, 0, name.Length);
            Assert.Equal(expected.ToArray(), reply.ToArray().Take((int)expected.Length));
            Assert.Equal(expected.Length + 2, reply.Length);
        }

        [Fact]
        public void Ipv4ConnectRequestFillsTheAddress()
        {
            var request = new MemoryStream(new byte[] { 0x05, 0x01, 0x00, 0x05, 0x01, 0x00, 0x01, 127, 0, 0, 1, 0x00, 0x50 });
            var info = new Socks5ClientInfo();
            Assert.True(info.Load(Socks5ClientInfo.ClientType.Socks5, request, new MemoryStream()));
            // IpAddress holds the four bytes as BitConverter reads them, so the same conversion
            // builds the expected value; the domain name stays empty.
            Assert.Equal(BitConverter.ToUInt32(new byte[] { 127, 0, 0, 1 }, 0), info.IpAddress);
            Assert.Equal(80, info.ConnectPort);
            Assert.Equal("", info.ConnectAddress);
        }

        /// <summary>
        /// Cases in order: SOCKS version 4, command 2 instead of connect, address type 4, and an
        /// IPv4 address cut off after two of its bytes.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0x04, 0x01, 0x00 })]
        [InlineData(new byte[] { 0x05, 0x01, 0x00, 0x05, 0x02, 0x00, 0x01, 127, 0, 0, 1, 0x00, 0x50 })]
        [InlineData(new byte[] { 0x05, 0x01, 0x00, 0x05, 0x01, 0x00, 0x04 })]
        [InlineData(new byte[] { 0x05, 0x01, 0x00, 0x05, 0x01, 0x00, 0x01, 127, 0 })]
        public void BadVersionCommandAddressTypeOrShortInputIsRefusedWithoutAReply(byte[] bytes)
        {
            var reply = new MemoryStream();
            Assert.False(new Socks5ClientInfo().Load(Socks5ClientInfo.ClientType.Socks5, new MemoryStream(bytes), reply));
            // At most the two-byte method reply may have been written; no connect reply follows a
            // refusal.
            Assert.True(reply.Length <= 2);
        }

        [Fact]
        public void ShadowsocksHeaderStartsWithTheAddressAndLowersTheName()
        {
            var name = Encoding.ASCII.GetBytes("Game.Example");
            var request = new MemoryStream();
            // A Shadowsocks header has no greeting and no version byte; it starts at the address
            // type.
            request.WriteByte(0x03);
            request.WriteByte((byte)name.Length);
            request.Write(name, 0, name.Length);
            // 0x1F90 is 8080.
            request.Write(new byte[] { 0x1F, 0x90 }, 0, 2);
            request.Position = 0;
            var reply = new MemoryStream();
            var info = new Socks5ClientInfo();
            Assert.True(info.Load(Socks5ClientInfo.ClientType.Shadowsocks, request, reply));
            // The name is lowered here, while the SOCKS5 path above keeps its case.
            Assert.Equal("game.example", info.ConnectAddress);
            Assert.Equal(8080, info.ConnectPort);
            // Nothing is written back for this client type.
            Assert.Equal(0, reply.Length);
        }
    }

    public class HttpHeaderMapInfoTests
    {
        [Fact]
        public void NamesMatchWhateverTheCaseAndTheLastCasingIsKept()
        {
            var headers = new HttpHeaderMapInfo();
            headers.Set("Content-Type", "text/html");
            headers.Set("content-type", "application/json");

            Assert.True(headers.ContainsKey("CONTENT-TYPE"));
            Assert.Equal("application/json", headers.Get("Content-Type"));
            // Only one original name is kept per header, in the casing of the last Set.
            Assert.Equal(new[] { "content-type" }, headers.GetAllOrgKeys());

            headers.Remove("CONTENT-type");
            Assert.False(headers.ContainsKey("content-type"));
            Assert.Null(headers.Get("content-type"));
        }

        [Fact]
        public void CloneCopiesBothMapsApart()
        {
            var headers = new HttpHeaderMapInfo();
            headers.Set("Host", "game.example");
            // This header goes into its own map, apart from the ordinary headers, which is why
            // ContainsKey("Token") is false on the copy.
            headers.SetRalmetraHeader("Token", "t1");

            var copy = headers.Clone();
            copy.Set("host", "other.example");

            // Changing the copy leaves the original unchanged, so Clone copies the map instead of
            // sharing it.
            Assert.Equal("game.example", headers.Get("host"));
            Assert.Equal("other.example", copy.Get("HOST"));
            Assert.Equal("t1", copy.RalmetraHeaderMap["Token"]);
            Assert.False(copy.ContainsKey("Token"));
        }
    }
}
