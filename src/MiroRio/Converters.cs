/*
 * Static helpers that move values between database fields and .NET types. The DBTo methods turn
 * DBNull or null into a default, and the ToDBNull methods turn null or unparsable input into
 * DBNull.Value for writing. ImageResize re-encodes image bytes as a JPEG of a given size. The
 * methods keep no state.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace MiroRio
{
    public static class Converters
    {
        /// <summary>
        /// Any other value goes through ToString, so 5 yields "5"; only DBNull and null give
        /// defValue.
        /// </summary>
        public static string DBToString(Object dbValue, string defValue = "")
        {
            string retValue = defValue;

            if (dbValue == DBNull.Value)
                return retValue;

            if (dbValue == null)
                return retValue;
            else
                return dbValue.ToString();
        }

        /// <summary>
        /// Convert.ToInt32 throws on a value it can't convert, such as "abc"; only DBNull and null
        /// fall back to defValue.
        /// </summary>
        public static int DBToInt(Object dbValue, int defValue = 0)
        {
            int retValue = defValue;

            if (dbValue == DBNull.Value)
                return retValue;

            if (dbValue == null)
                return retValue;
            else
                return Convert.ToInt32(dbValue);
        }

        public static bool DBToBool(Object dbValue, bool defValue = false)
        {
            bool retValue = defValue;

            if (dbValue == DBNull.Value)
                return retValue;

            if (dbValue == null)
                return retValue;
            else
                return Convert.ToBoolean(dbValue);
        }

        /// <summary>
        /// With returnMin true a missing value gives DateTime.MinValue, otherwise
        /// DateTime.MaxValue.
        /// </summary>
        public static DateTime DBToDateTime(Object dbValue, bool returnMin = true)
        {
            DateTime retValue = returnMin ? DateTime.MinValue : DateTime.MaxValue;

            if (dbValue == DBNull.Value)
                return retValue;

            if (dbValue == null)
                return retValue;
            else
                return Convert.ToDateTime(dbValue);
        }

        /// <summary>
        /// Any non-null value is stored as its string form, so an empty string stays empty rather
        /// than becoming DBNull.
        /// </summary>
        public static Object StringToDBNull(Object value)
        {
            if (value == null)
                return DBNull.Value;
            else
                return value.ToString();
        }

        /// <summary>
        /// Parses the value's text with current culture rules; "abc" gives DBNull.Value rather than
        /// throwing.
        /// </summary>
        public static Object DateToDBNull(Object value)
        {
            DateTime parsedData;

            if (value == null)
                return DBNull.Value;
            else if (DateTime.TryParse(value.ToString(), out parsedData))
                return parsedData;
            else
                return DBNull.Value;
        }

        /// <summary>
        /// "42" gives 42, while "4.2", "abc" or a number beyond the int range gives DBNull.Value.
        /// </summary>
        public static Object IntToDBNull(Object value)
        {
            int parsedData;

            if (value == null)
                return DBNull.Value;
            else if (int.TryParse(value.ToString(), out parsedData))
                return parsedData;
            else
                return DBNull.Value;
        }

        /// <summary>
        /// bool.TryParse accepts only "true" or "false" in any letter case, so 1 or "yes" become
        /// DBNull.Value.
        /// </summary>
        public static Object BoolToDBNull(Object value)
        {
            bool parsedData;

            if (value == null)
                return DBNull.Value;
            else if (bool.TryParse(value.ToString(), out parsedData))
                return parsedData;
            else
                return DBNull.Value;
        }

        /// <summary>
        /// Data must be a byte[]. A failed cast or bytes that aren't an image end in the catch and
        /// return null. Width and Height are passed as given, so a 400x300 image asked for as
        /// 100x100 comes out square.
        /// </summary>
        public static byte[] ImageResize(object Data, int Height, int Width)
        {
            if (Data == null)
                return null;

            try
            {
                //convert byte[] to image
                MemoryStream ms = new MemoryStream((byte[])Data);

                //resize image
                using (Image img = Image.FromStream(ms))
                using (Image img2 = img.GetThumbnailImage(Width, Height, null, IntPtr.Zero))
                {
                    // The output is JPEG whatever the input format was.
                    MemoryStream ms1 = new MemoryStream();
                    img2.Save(ms1, ImageFormat.Jpeg);
                    return ms1.ToArray();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
