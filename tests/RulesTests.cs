/*
 * Private static methods of MainForm are called through App.CallStatic, and the app is started to
 * read its private fields, so these tests check the parsing and validation rules directly. They
 * cover the package trailer and its CRC, hex cleaning, moon ID guessing, reading CLI output,
 * loading params.txt and checking the UI fields. Each test sets up its own files through Env and
 * Zt before starting the app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace TalsaNix.Tests
{
    // The rules the jobs rest on, in the first commit's own code.
    [Collection("program")]
    public class RulesTests
    {
        /// <summary>
        /// S casts whatever App.CallStatic returns to T, so a return type other than expected fails
        /// the test with an InvalidCastException.
        /// </summary>
        static T S<T>(string method, params object[] a) { return (T)App.CallStatic(method, a); }

        [Fact]
        public void PackageBlobRoundTripsThroughTheTrailerAndItsCrc()
        {
            // 0xCBF43926 is the standard CRC-32 check value for "123456789", which pins Crc32 to
            // the common CRC-32 variant.
            Assert.Equal(0xCBF43926u, S<uint>("Crc32", Encoding.ASCII.GetBytes("123456789")));
            var nets = new List<string> { "8056c2e21c000001", "8056c2e21c000002" };
            var datas = new List<byte[]> { new byte[] { 127, 1, 2 } };
            byte[] blob = S<byte[]>("BuildPkgBlob", nets, datas, new List<string>());
            // The first byte of the blob holds the network count, here 2.
            Assert.Equal(2, blob[0]);
            // content + blob + length + CRC + magic, as BuildBundle writes the exe
            byte[] content = Encoding.ASCII.GetBytes("MZ-not-really-an-exe");
            var magic = (byte[])typeof(MainForm).GetField("PkgMagic", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            // The trailer is the blob, then its 4-byte length, then its 4-byte CRC, then the magic
            // bytes; BitConverter writes them in machine byte order.
            byte[] all = content.Concat(blob).Concat(BitConverter.GetBytes(blob.Length))
                .Concat(BitConverter.GetBytes(S<uint>("Crc32", blob))).Concat(magic).ToArray();
            // Reflection writes the by-ref results back into this argument array, so the blob is
            // read from a[1] and the content length from a[2].
            object[] a = { all, null, 0 };
            Assert.True(S<bool>("TryTakePackage", a));
            Assert.Equal(blob, (byte[])a[1]);
            Assert.Equal(content.Length, (int)a[2]);
            // the unnamed moon gets a name by position
            Assert.Contains("moon1.moon", Encoding.UTF8.GetString(blob));
            // one flipped byte fails the CRC, and the whole file counts as content
            all[content.Length + 3] ^= 0xFF;
            a = new object[] { all, null, 0 };
            Assert.False(S<bool>("TryTakePackage", a));
            Assert.Null(a[1]);
            // On failure the blob is null and the content length covers the whole file.
            Assert.Equal(all.Length, (int)a[2]);
        }

        [Fact]
        public void CleanHexAndGuessMoonId()
        {
            // Spaces, dashes, colons, underscores and the line break are dropped, and uppercase
            // digits become lowercase.
            Assert.Equal("8056c2e21c000001", S<string>("CleanHex", " 8056-C2E2:1c00_0001\r\n"));
            // a stray character makes the whole text invalid instead of half an ID
            Assert.Equal("", S<string>("CleanHex", "8056c2e2\u30001c000001"));
            // 'g' is not a hex digit, so the result is empty.
            Assert.Equal("", S<string>("CleanHex", "8056g2e21c000001"));
            // The 10 hex digits taken from the file name are padded with leading zeros to 16:
            // c0ffee1234 becomes 000000c0ffee1234.
            Assert.Equal("000000c0ffee1234", S<string>("GuessMoonId", "/x/talsanix-c0ffee1234.moon"));
            Assert.Equal("", S<string>("GuessMoonId", "/x/my-moon.moon"));
        }

        [Fact]
        public void LiveNetsAndMoonIdsReadTheCliOutput()
        {
            string nets = "200 listnetworks <nwid> <name> <mac> <status> <type> <dev> <ZT assigned ips>\r\n" +
                          "200 listnetworks 8056c2e21c000001 lab 0a:11:22:33:44:55 OK PRIVATE zt8056c2e2 fd00::1/88,127.0.10.9/29\r\n" +
                          "200 listnetworks 8056c2e21c000002 - 0a:11:22:33:44:56 ACCESS_DENIED PRIVATE zt8056c2e3 -\r\n" +
                          "200 listnetworks 8056c2e21c000001 lab 0a:11:22:33:44:55 OK PRIVATE zt8056c2e2 127.0.10.9/29\r\n";
            var live = S<List<string[]>>("LiveNets", nets);
            // The header line is skipped and the repeated 0001 entry is counted once, leaving 2
            // networks.
            Assert.Equal(2, live.Count);
            Assert.Equal(new[] { "8056c2e21c000001", "127.0.10.9/29" }, live[0]);
            // An address column of "-" comes back as an empty string.
            Assert.Equal(new[] { "8056c2e21c000002", "" }, live[1]);
            string moons = "[{\"id\":\"c0ffee1234\",\"roots\":[{\"identity\":\"c0ffee1234:0:ab\",\"stableEndpoints\":[\"127.0.0.1/9993\"]}]}," +
                           "{\"id\":\"000000C0FFEE1234\"},{\"id\":\"00000000beef0002\",\"roots\":[]}]";
            // IDs are padded and lowercased, so "c0ffee1234" and "000000C0FFEE1234" merge into one
            // entry, and a moon with empty roots is still listed.
            Assert.Equal(new List<string> { "000000c0ffee1234", "00000000beef0002" }, S<List<string>>("MoonIds", moons));
            Assert.Equal("127.0.0.1/9993", S<string>("MoonEndpointOf", moons, "000000c0ffee1234"));
            // Null CLI output gives an empty list.
            Assert.Empty(S<List<string>>("MoonIds", (object)null));
        }

        // params.txt keeps added moons that still exist and 16-digit added IDs; the ID and moon
        // fields themselves never come back from it.
        [Fact]
        public void LoadParamsReadsParamsTxt()
        {
            Directory.CreateDirectory(Env.ToolDir);
            string moon = Zt.MakeMoon(Path.Combine(Env.Root, "picked"), "000000c0ffee1234", "127.0.0.1");
            File.WriteAllLines(Path.Combine(Env.ToolDir, "params.txt"), new[] {
                "network=8056c2e21c000009", "moonfile=" + moon, "moonpending=" + moon, "moonpending=/nowhere/gone.moon",
                "netpending=8056c2e21c000002", "netpending=8056c2e21c00000", "versionurl=http://127.0.0.1:9/latest.txt" });
            // The ID given with -net wins over network= in the file, and -moon with no value after
            // it leaves the moon field empty.
            using (var app = App.Start("-net", "8056C2E2 1C00 0001 77", "-moon"))
            {
                // Only the first 16 hex digits are kept, so the trailing 77 is dropped.
                Assert.Equal("8056c2e21c000001", app.Get<string>("_netId"));
                Assert.Equal("", app.Get<string>("_moonSrc"));
                // The moonpending entry that points to a missing file is dropped, as is the
                // 15-digit netpending entry.
                Assert.Equal(new List<string> { moon }, app.Get<List<string>>("_pendMoons"));
                Assert.Equal(new List<string> { "8056c2e21c000002" }, app.Get<List<string>>("_pendNets"));
                Assert.Contains("http://127.0.0.1:9/latest.txt", app.Get<List<string>>("_versionUrls"));
                // a saved address keeps the default one out of the file
                Assert.Equal(new List<string> { "http://127.0.0.1:9/latest.txt" }, app.Get<List<string>>("_fileVerUrls"));
            }
        }

        [Fact]
        public void ReadParamsFromUiNamesTheFirstProblem()
        {
            Zt.Remove();
            using (var app = App.Start())
            {
                // read sets the ID box on the UI thread, then runs the check; the status text is
                // awaited with WaitFor and not read at once.
                Func<string, bool> read = text =>
                {
                    app.Ui(() => app.Ctl<TextBox>("_tbNet").Text = text);
                    return (bool)app.Call("ReadParamsFromUi", true);
                };
                Assert.False(read(""));
                app.WaitFor(() => app.Status.StartsWith("网络 ID 还空着"), 5000, "empty-ID message");
                Assert.False(read("8056c2e21c00"));
                // "8056c2e21c00" has 12 digits, so the message reports 12.
                app.WaitFor(() => app.Status.EndsWith("现在只有 12 位"), 5000, "short-ID message");
                app.Set("_moonSrc", "/nowhere/gone.moon");
                Assert.False(read("8056c2e21c000001"));
                app.WaitFor(() => app.Status.StartsWith("选的 moon 文件找不到了"), 5000, "missing-moon message");
                app.Set("_moonSrc", "");
                // The spaces are removed, the cleaned ID is written back into the box and saved to
                // params.txt.
                Assert.True(read("8056 c2e2 1c00 0001"));
                Assert.Equal("8056c2e21c000001", (string)app.Ui(() => app.Ctl<TextBox>("_tbNet").Text));
                Assert.Contains("network=8056c2e21c000001", File.ReadAllText(Path.Combine(Env.ToolDir, "params.txt")));
            }
        }
    }
}
