/*
 * Pins down the fallback rules of the Converters and Utils value converters for null, DBNull and
 * unparsable input, plus JPEG resizing and the logger's file output.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace MiroRio.Tests
{
    public class ConvertersTests
    {
        [Fact]
        public void ConvertersFallBackOnlyForNullAndDBNull()
        {
            // The DBTo* converters fall back only on null and DBNull; an unparsable string such as
            // x throws.
            Assert.Equal("d", Converters.DBToString(DBNull.Value, "d"));
            Assert.Equal("12", Converters.DBToString(12));
            Assert.Equal(7, Converters.DBToInt(null, 7));
            Assert.Throws<FormatException>(() => Converters.DBToInt("x"));
            Assert.True(Converters.DBToBool(DBNull.Value, true));
            Assert.Equal(DateTime.MinValue, Converters.DBToDateTime(null));
            Assert.Equal(DateTime.MaxValue, Converters.DBToDateTime(DBNull.Value, false));

            // Going toward the database, null and unparsable input become DBNull. Booleans accept
            // TRUE but not 1.
            Assert.Equal(DBNull.Value, Converters.StringToDBNull(null));
            Assert.Equal(DBNull.Value, Converters.DateToDBNull("not a date"));
            Assert.Equal(12, Converters.IntToDBNull("12"));
            Assert.Equal(DBNull.Value, Converters.BoolToDBNull("1"));
            Assert.Equal(true, Converters.BoolToDBNull("TRUE"));
        }

        [Fact]
        public void UtilsConvertersUseTheirDefaults()
        {
            // Unlike DBToInt, the Utils xTo* converters also fall back on text they can't parse.
            Assert.Equal("", Utils.xToString(DBNull.Value));
            Assert.Equal(3, Utils.xToInt("abc", 3));
            Assert.True(Utils.xToBool("yes", true));
            Assert.Equal(2m, Utils.xToDecimal(null, 2m));
            Assert.Equal(new DateTime(2000, 1, 1), Utils.xToDate("no date"));

            Assert.Equal(DBNull.Value, Utils.DBValueFromDate(null, null));
            Assert.Equal("def", Utils.DBValueFromDate("no date", "def"));
            // The third argument, true, drops the 890 milliseconds.
            Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7), Utils.DBValueFromDate(new DateTime(2026, 3, 4, 5, 6, 7, 890), null, true));

            Assert.Equal(DBNull.Value, Utils.DBNullIfNullOrEmpty(""));
            // A maximum length of 3 cuts abcdef to abc.
            Assert.Equal("abc", Utils.DBNullIfNullOrEmpty("abcdef", 3));
            Assert.Equal("abcdef", Utils.DBNullIfNullOrEmpty("abcdef"));

            // 16777216 is 2^24, so MakeID(5, 2) = 2 * 16777216 + 5 = 33554437. A first argument
            // above 16777215 is clamped to that value, not wrapped to 3222784.
            Assert.Equal(2 * 16777216 + 5, Utils.MakeID(5, 2));
            Assert.Equal(16777215, Utils.MakeID(20000000, 0));
        }

        [Fact]
        public void ImageResizeMakesAJpegOfTheGivenSize()
        {
            byte[] png;
            using (Bitmap bmp = new Bitmap(40, 30))
            using (MemoryStream ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }

            // Height comes before width: asking for 10 and 20 gives an image 20 wide and 10 high.
            using (Image thumb = Image.FromStream(new MemoryStream(Converters.ImageResize(png, 10, 20))))
            {
                Assert.Equal(ImageFormat.Jpeg.Guid, thumb.RawFormat.Guid);
                Assert.Equal(20, thumb.Width);
                Assert.Equal(10, thumb.Height);
            }
            Assert.Null(Converters.ImageResize(new byte[] { 1, 2, 3 }, 10, 20));
        }

        [Fact]
        public void LoggerWritesToLogsFolder()
        {
            string line = "logger test " + Guid.NewGuid();
            Logger.log.Info(line);
            // The log file is named MiroRio, with no extension, in a logs folder beside the test
            // binaries.
            Assert.Contains(line, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "MiroRio")));
        }
    }
}
