using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using Xunit;

namespace SpawnIslandLock.Tests
{
    public class WorldMapTests
    {
        [Fact]
        public void ServerRendersTheMapAndTheEditorServesIt()
        {
            using (var host = new TestHost(map: true))
            {
                host.Run(0.25f);
                Assert.Equal(503, (int)host.Send(new HttpRequestMessage(HttpMethod.Get, host.EditorAddress + "map.png")).StatusCode);
                // A render is tried at most every 30 s of game time, and takes a while.
                for (int i = 0; i < 1200 && !host.Log.Contains("Native world map rendered by the server in "); i++)
                {
                    host.Run(0.25f);
                    System.Threading.Thread.Sleep(100);
                }
                host.Run(0.25f);
                byte[] png = host.Send(new HttpRequestMessage(HttpMethod.Get, host.EditorAddress + "map.png")).Content.ReadAsByteArrayAsync().Result;
                byte[] land = host.Send(new HttpRequestMessage(HttpMethod.Get, host.EditorAddress + "land.bin")).Content.ReadAsByteArrayAsync().Result;

                // IHDR: 2048 x 2048, 8-bit truecolour; the IDAT holds one filter byte and 2048 RGB
                // pixels a row.
                Assert.Equal(new byte[] { 0, 0, 8, 0, 0, 0, 8, 0, 8, 2 }, png[16..26]);
                int length = png[33] << 24 | png[34] << 16 | png[35] << 8 | png[36];
                Assert.Equal("IDAT", System.Text.Encoding.ASCII.GetString(png, 37, 4));
                var rows = new MemoryStream();
                using (var inflate = new ZLibStream(new MemoryStream(png, 41, length), CompressionMode.Decompress)) inflate.CopyTo(rows);
                Assert.Equal((2048 * 3 + 1) * 2048, rows.Length);

                // Texel (x, y) is world ((x - 1024) * 12 + 6, (y - 1024) * 12 + 6), its bit is
                // (2047 - y) * 2048 + x, and the stand-in's island is above the water within 750 m.
                Assert.Equal(2048 * 2048 / 8, land.Length);
                int checkedTexels = 0;
                for (int y = 0; y < 2048; y++)
                    for (int x = 0; x < 2048; x++)
                    {
                        double distance = Math.Sqrt(Math.Pow((x - 1024) * 12 + 6, 2) + Math.Pow((y - 1024) * 12 + 6, 2));
                        if (Math.Abs(distance - 750) < 12) continue;
                        int bit = (2047 - y) * 2048 + x;
                        Assert.Equal(distance < 750, (land[bit >> 3] >> (bit & 7) & 1) == 1);
                        checkedTexels++;
                    }
                Assert.True(checkedTexels > 4000000);
            }
        }
    }
}
