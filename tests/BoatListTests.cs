/*
 * Tests BO.BoatList's two spreadsheet writers end to end. Each test builds a template workbook
 * with ClosedXML and a JSON data file in its own temporary folder, runs CreateOfficial or
 * CreateCDWS, then reopens the output and checks cells and pictures. Data's anonymous objects fix
 * the JSON keys the writers read, and its staff entries point at PNG files made by Image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Newtonsoft.Json;
using Xunit;

namespace MiroRio.Tests
{
    public class BoatListTests : IDisposable
    {
        /// <summary>
        /// Each instance gets a GUID-named folder. xUnit creates a new instance for every test, so
        /// tests never share files, and Dispose deletes the folder recursively.
        /// </summary>
        private readonly string mDir = Path.Combine(Path.GetTempPath(), "boatlist-" + Guid.NewGuid().ToString("N"));

        public BoatListTests()
        {
            Directory.CreateDirectory(mDir);
        }

        public void Dispose()
        {
            Directory.Delete(mDir, true);
        }

        /// <summary>
        /// This shadows System.IO.File inside the class, which is why Data has to write through the
        /// fully qualified name.
        /// </summary>
        private string File(string name) => Path.Combine(mDir, name);

        /// <summary>
        /// Writes a blank 200 by 100 PNG, a 2:1 picture. The sizes asserted for placed pictures
        /// follow from that ratio.
        /// </summary>
        private string Image(string name)
        {
            using (Bitmap bmp = new Bitmap(200, 100))
                bmp.Save(File(name), ImageFormat.Png);
            return File(name);
        }

        /// <summary>
        /// Newtonsoft uses the member names as JSON keys, so renaming one changes what the writer
        /// finds. The totals are given directly rather than counted, and the null expiry and birth
        /// dates test empty output.
        /// </summary>
        private string Data()
        {
            object staff(int n, string name, string image) => new { progNum = n, name, activity = "skipper", docNumber = "D" + n, docImage = image };
            object guest(int n, string first, string last, string gender, DateTime? birth) => new
            {
                progNum = n, name = first + " " + last, firstName = first, lastName = last, gender, birthDate = birth,
                nationality = "IT", docNumber = "P" + n, hotel = "Coral Inn", room = "1" + n, activity = "DIVE",
                CdwsActivity = "Diving", CdwsRespPassport = "R" + n, CdwsRespNationality = "EG"
            };
            System.IO.File.WriteAllText(File("data.json"), JsonConvert.SerializeObject(new
            {
                departDate = new DateTime(2026, 6, 3), departTime = "08:30", departJetty = "North", destination = "Reef",
                boatName = "Sea Star", boatRegNumber = "REG-9", boatPermExpiry = (DateTime?)null, boatPaxCapacity = 20, boatCrewCapacity = 4,
                centerName = "Blue Dive", centerRegNumber = "C-1",
                totGuests = 3, totCrew = 2, totAdults = 2, totChildren = 1, totLocals = 0, totForeigners = 3,
                guides = new[] { staff(1, "Sam", Image("g1.png")) },
                crew = new[] { staff(1, "Ali", Image("c1.png")), staff(2, "Omar", Image("c2.png")) },
                guests = new[] { guest(1, "Lisa", "Van Dyke", "F", new DateTime(1990, 4, 5)), guest(2, "Gino", "Moretti", "M", null), guest(3, "Kim", "Lee", "X", null) }
            }));
            return File("data.json");
        }

        [Fact]
        public void CreateOfficialFillsEveryToken()
        {
            // The date comes out as a two-digit year, then month, then day, and the null permit
            // expiry as an empty string.
            var expected = new Dictionary<string, string>
            {
                ["{date}"] = "26/06/03", ["{time}"] = "08:30", ["{jetty}"] = "North", ["{destination}"] = "Reef",
                ["{boat-name}"] = "Sea Star", ["{boat-reg-num}"] = "REG-9", ["{boat-perm-expiry}"] = "",
                ["{boat-pax-capacity}"] = "20", ["{boat-crew-capacity}"] = "4", ["{center-name}"] = "Blue Dive", ["{center-reg-num}"] = "C-1",
                ["{tot-guests}"] = "3", ["{tot-crew}"] = "2", ["{tot-adults}"] = "2", ["{tot-children}"] = "1", ["{tot-locals}"] = "0", ["{tot-foreigners}"] = "3",
            };
            // Each list token expands downward one row per person. Columns run on across the
            // groups: guides take columns 1 to 4 on row 3, crew 5 to 8 on row 6, and guests 9 to
            // 15 on row 9.
            string[] lists = { "{guide:num}", "{guide:name}", "{guide:pos}", "{guide:doc}", "{crew:num}", "{crew:name:5}", "{crew:pos}", "{crew:doc}",
                "{guest:num}", "{guest:name:2}", "{guest:nat}", "{guest:doc}", "{guest:hotel}", "{guest:room}", "{guest:act}" };
            using (XLWorkbook wb = new XLWorkbook())
            {
                IXLWorksheet ws = wb.AddWorksheet("List");
                int col = 1;
                foreach (string token in expected.Keys) ws.Cell(1, col++).SetValue(token);
                col = 1;
                foreach (string token in lists) ws.Cell(token.StartsWith("{guide") ? 3 : token.StartsWith("{crew") ? 6 : 9, col++).SetValue(token);
                // These markers bound block A15:D20 for the crew document images. The guide block
                // uses the plural key guides.
                ws.Cell(15, 1).SetValue("{crew:img-start}");
                ws.Cell(20, 4).SetValue("{crew:img-end}");
                ws.Cell(40, 1).SetValue("{guides:img-start}");
                ws.Cell(45, 4).SetValue("{guides:img-end}");
                wb.SaveAs(File("official.xlsx"));
            }

            BO.BoatList list = new BO.BoatList();
            // LastErrorText is the assertion message, so a failure shows the writer's own reason.
            Assert.True(list.CreateOfficial(File("official.xlsx"), Data(), File("out.xlsx")), list.LastErrorText);

            using (XLWorkbook wb = new XLWorkbook(File("out.xlsx")))
            {
                IXLWorksheet ws = wb.Worksheet(1);
                Assert.Equal(expected.Values, Enumerable.Range(1, expected.Count).Select(c => ws.Cell(1, c).GetFormattedString()));
                // Columns 5 to 8 of row 3 stay empty because the crew tokens sit on row 6.
                Assert.Equal(new[] { "1", "Sam", "skipper", "D1", "", "", "", "" }, Enumerable.Range(1, 8).Select(c => ws.Cell(3, c).GetFormattedString()));
                Assert.Equal(new[] { "Ali", "Omar" }, new[] { ws.Cell(6, 6).GetFormattedString(), ws.Cell(7, 6).GetFormattedString() });
                // There are three guests but only two names: the test expects :2 to stop this
                // column after two rows, while :5 still writes both crew names.
                Assert.Equal(new[] { "Lisa Van Dyke", "Gino Moretti", "" }, Enumerable.Range(9, 3).Select(r => ws.Cell(r, 10).GetFormattedString()));
                // Column 14 is {guest:room}. Guest 1's room is "1" + 1, the string 11.
                Assert.Equal("11", ws.Cell(9, 14).GetFormattedString());
                // The test expects the marker text to be gone from the output.
                Assert.Equal("", ws.Cell(15, 1).GetFormattedString());

                var pictures = ws.Pictures.OrderBy(p => p.TopLeftCell.Address.RowNumber).ToList();
                Assert.Equal(3, pictures.Count);
                Assert.Equal("A15", pictures[0].TopLeftCell.Address.ToString());
                // The first image fills the marker block A15:D20 (256 by 120 pixels) keeping its 2:1
                // proportions; the second, of the same size, stands below that block.
                Assert.Equal((240, 120), (pictures[0].Width, pictures[0].Height));
                // The second crew image has the same size and is placed below row 20, not beside
                // the first.
                Assert.Equal((240, 120), (pictures[1].Width, pictures[1].Height));
                Assert.True(pictures[1].TopLeftCell.Address.RowNumber > 20);
                Assert.Equal("A40", pictures[2].TopLeftCell.Address.ToString());
            }
        }

        [Fact]
        public void CreateCDWSWritesOneGuestARowFromRowTwo()
        {
            // The header cell must survive, and guest rows start under it.
            using (XLWorkbook wb = new XLWorkbook())
            {
                wb.AddWorksheet("CDWS").Cell(1, 1).SetValue("First name");
                wb.SaveAs(File("cdws.xlsx"));
            }

            BO.BoatList list = new BO.BoatList();
            Assert.True(list.CreateCDWS(File("cdws.xlsx"), Data(), File("out.xlsx")), list.LastErrorText);

            using (XLWorkbook wb = new XLWorkbook(File("out.xlsx")))
            {
                IXLWorksheet ws = wb.Worksheet(1);
                Assert.Equal("First name", ws.Cell(1, 1).GetString());
                // Row 2 is guest 1, with column 3 (the birth date) skipped here. The other columns
                // are names, nationality, gender spelled out from F, document, CdwsActivity,
                // hotel, room and the two Cdws responsible fields.
                Assert.Equal(new[] { "Lisa", "Van Dyke", "IT", "Female", "P1", "Diving", "Coral Inn", "11", "R1", "EG" },
                    Enumerable.Range(1, 11).Where(c => c != 3).Select(c => ws.Cell(2, c).GetString()));
                Assert.Equal(new DateTime(1990, 4, 5), ws.Cell(2, 3).GetDateTime());
                // For guest 2, M becomes Male and a null birth date leaves the cell empty.
                Assert.Equal(("Male", true), (ws.Cell(3, 5).GetString(), ws.Cell(3, 3).IsEmpty()));
                // Gender X is expected to give an empty cell, while the rest of the row is still
                // written.
                Assert.Equal(("Kim", ""), (ws.Cell(4, 1).GetString(), ws.Cell(4, 5).GetString()));
                Assert.True(ws.Cell(5, 1).IsEmpty());
            }
        }

        [Fact]
        public void BoatListsFailOnMissingOrUnreadableFiles()
        {
            // The instance is reused, so each assertion reads the error left by the call just
            // before it.
            BO.BoatList list = new BO.BoatList();
            Assert.False(list.CreateOfficial(File("none.xlsx"), Data(), File("out.xlsx")));
            Assert.Equal($"template file [{File("none.xlsx")}] not found", list.LastErrorText);

            System.IO.File.WriteAllText(File("text.xlsx"), "not a spreadsheet");
            // Both files are bad here and the message names the data file, so the data file is
            // checked before the template is loaded.
            Assert.False(list.CreateCDWS(File("text.xlsx"), File("none.json"), File("out.xlsx")));
            Assert.Equal($"data file [{File("none.json")}] not found", list.LastErrorText);
            // With valid data, a file that exists but isn't a workbook gives the load error
            // instead.
            Assert.False(list.CreateCDWS(File("text.xlsx"), Data(), File("out.xlsx")));
            Assert.Equal($"can't load template file [{File("text.xlsx")}]", list.LastErrorText);
        }
    }
}
