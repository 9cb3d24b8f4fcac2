/*
 * Fills spreadsheet templates from a JSON excursion record and saves the result as a new workbook,
 * for callers reached through COM. CreateOfficial takes the template's first worksheet and
 * replaces single-value placeholder cells through SubstValue. It then expands list placeholders
 * down their column through SubstList and stacks crew and guide document images inside marked cell
 * areas. CreateCDWS instead writes one guest per row into fixed columns. Both report failure by
 * returning false with a message in LastErrorText, and both assign the shared sheet field before
 * any helper runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DevExpress.Spreadsheet;
using Newtonsoft.Json;
using TALVONIADataModel.talvonia.dive;

namespace BO
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class BoatList : MiroRio.BaseClass
    {
        /// <summary>
        /// Set by CreateOfficial and CreateCDWS after the template loads, and read by SubstList to
        /// step to the next row, so that helper only works once a public method has assigned it.
        /// </summary>
        private Worksheet sheet;

        /// <summary>
        /// Returns true once the filled workbook is saved to resultFilePath. A missing file, an
        /// unloadable template or any exception while filling or saving returns false, with the
        /// reason in LastErrorText.
        /// </summary>
        [ComVisible(true)]
        public bool CreateOfficial(string xlsTemplateFilePath, string jsonDataFilePath, string resultFilePath)
        {
            if (!File.Exists(xlsTemplateFilePath))
            {
                LastErrorText = $"template file [{xlsTemplateFilePath}] not found";
                return false;
            }

            if (!File.Exists(jsonDataFilePath))
            {
                LastErrorText = $"data file [{jsonDataFilePath}] not found";
                return false;
            }

            try
            {
                // Create a new workbook and load the file template
                using Workbook wb = new Workbook();
                if (!wb.LoadDocument(xlsTemplateFilePath))
                {
                    LastErrorText = $"can't load template file [{xlsTemplateFilePath}]";
                    return false;
                }
                // Set the unit of the measurement
                wb.Unit = DevExpress.Office.DocumentUnit.Centimeter;

                // Access the first worksheet
                sheet = wb.Worksheets[0];
                CellRange range = sheet.GetUsedRange();

                // Deserialize the JSON data
                Excursion exc = JsonConvert.DeserializeObject<Excursion>(File.ReadAllText(jsonDataFilePath));

                // Matching entire cell contents means a single-value placeholder must be the only
                // text in its cell; a cell reading "Date: {date}" is not matched.
                SearchOptions so = new SearchOptions();
                so.SearchBy = SearchBy.ByRows;
                so.SearchIn = SearchIn.Values;
                so.MatchEntireCellContents = true;

                // The date is already text here, so SubstValue's own DateTime formatting does not
                // apply to it.
                SubstValue(range, "{date}", exc.departDate.ToString("yy/MM/dd"), so);
                SubstValue(range, "{time}", exc.departTime, so);
                SubstValue(range, "{jetty}", exc.departJetty, so);
                SubstValue(range, "{destination}", exc.destination, so);

                SubstValue(range, "{boat-name}", exc.boatName, so);
                SubstValue(range, "{boat-reg-num}", exc.boatRegNumber, so);
                // With no permit expiry the placeholder is still replaced, with empty text, so the
                // literal token never remains in the output.
                if (exc.boatPermExpiry != null)
                    SubstValue(range, "{boat-perm-expiry}", exc.boatPermExpiry.Value.ToString("yy/MM/dd"), so);
                else
                    SubstValue(range, "{boat-perm-expiry}", string.Empty, so);
                SubstValue(range, "{boat-pax-capacity}", exc.boatPaxCapacity, so);
                SubstValue(range, "{boat-crew-capacity}", exc.boatCrewCapacity, so);

                SubstValue(range, "{center-name}", exc.centerName, so);
                SubstValue(range, "{center-reg-num}", exc.centerRegNumber, so);

                SubstValue(range, "{tot-guests}", exc.totGuests, so);
                SubstValue(range, "{tot-crew}", exc.totCrew, so);
                SubstValue(range, "{tot-adults}", exc.totAdults, so);
                SubstValue(range, "{tot-children}", exc.totChildren, so);
                SubstValue(range, "{tot-locals}", exc.totLocals, so);
                SubstValue(range, "{tot-foreigners}", exc.totForeigners, so);

                // The first object's field goes into the token cell and later objects fill the
                // cells below it, up to the count written in the token, so each list needs its own
                // block of free rows in the template.
                SubstList(range, "guide:num", exc.guides, "progNum");
                SubstList(range, "guide:name", exc.guides, "name");
                SubstList(range, "guide:pos", exc.guides, "activity");
                SubstList(range, "guide:doc", exc.guides, "docNumber");

                SubstList(range, "crew:num", exc.crew, "progNum");
                SubstList(range, "crew:name", exc.crew, "name");
                SubstList(range, "crew:pos", exc.crew, "activity");
                SubstList(range, "crew:doc", exc.crew, "docNumber");

                SubstList(range, "guest:num", exc.guests, "progNum");
                SubstList(range, "guest:name", exc.guests, "name");
                SubstList(range, "guest:nat", exc.guests, "nationality");
                SubstList(range, "guest:doc", exc.guests, "docNumber");
                SubstList(range, "guest:hotel", exc.guests, "hotel");
                SubstList(range, "guest:room", exc.guests, "room");
                SubstList(range, "guest:act", exc.guests, "activity");

                // Find the start and end cells for crew images
                Cell startCell = null;
                Cell endCell = null;
                CellRange imgCellRange = null;
                float imgHeight = 0;
                float imgWidth = 0;
                float imgTop = 0;
                float imgLeft = 0;
                // The value 1 marks the first picture of a list, which is fitted to the marked
                // cell area; later pictures are placed from the previous picture's position and
                // size.
                int nImageInserted = 1;
                Picture p = null;

                // Only the first match of each marker is used, and it is cleared so the marker
                // text does not show in the output.
                var imageStartCells = range.Search("{crew:img-start}", so);
                if (imageStartCells.Count() > 0)
                {
                    startCell = imageStartCells.First();
                    startCell.Value = string.Empty;
                }

                var imageEndCells = range.Search("{crew:img-end}", so);
                if (imageEndCells.Count() > 0)
                {
                    endCell = imageEndCells.First();
                    endCell.Value = string.Empty;
                }

                // Images are added only when both markers exist; the two cells are the opposite
                // corners of the area that sizes the first picture.
                if (startCell != null && endCell != null)
                {
                    imgCellRange = sheet.Range.FromLTRB(startCell.ColumnIndex, startCell.RowIndex, endCell.ColumnIndex, endCell.RowIndex);
                    foreach (var crewMember in exc.crew)
                    {
                        // Crew members without a document image are skipped and do not advance the
                        // stacking.
                        if (!string.IsNullOrEmpty(crewMember.docImage))
                        {
                            // After the first, each picture keeps the previous one's left edge,
                            // width and height and sits 5 workbook units below its bottom edge.
                            // For example, a picture at top 2 with height 4 puts the next one at
                            // top 11.
                            if (nImageInserted == 1)
                                p = sheet.Pictures.AddPicture(crewMember.docImage, imgCellRange, true);
                            else
                                p = sheet.Pictures.AddPicture(crewMember.docImage, imgLeft, imgTop + imgHeight + 5, imgWidth, imgHeight);
                            imgHeight = p.Height;
                            imgWidth = p.Width;
                            imgTop = p.Top;
                            imgLeft = p.Left;
                            nImageInserted += 1;
                        }
                    }
                }

                // The reset makes the first guide image fit the guide area. The position and size
                // variables still hold the last crew picture's values, but that first placement
                // overwrites them before any later guide picture uses them.
                nImageInserted = 1;

                // Find the start and end cells for guide images
                startCell = null;
                var imageGuideStartCells = range.Search("{guides:img-start}", so);
                if (imageGuideStartCells.Count() > 0)
                {
                    startCell = imageGuideStartCells.First();
                    startCell.Value = string.Empty;
                }

                endCell = null;
                var imageGuideEndCells = range.Search("{guides:img-end}", so);
                if (imageGuideEndCells.Count() > 0)
                {
                    endCell = imageGuideEndCells.First();
                    endCell.Value = string.Empty;
                }

                if (startCell != null && endCell != null)
                {
                    imgCellRange = sheet.Range.FromLTRB(startCell.ColumnIndex, startCell.RowIndex, endCell.ColumnIndex, endCell.RowIndex);
                    foreach (var guide in exc.guides)
                    {
                        if (!string.IsNullOrEmpty(guide.docImage))
                        {
                            if (nImageInserted == 1)
                                p = sheet.Pictures.AddPicture(guide.docImage, imgCellRange, true);
                            else
                                p = sheet.Pictures.AddPicture(guide.docImage, imgLeft, imgTop + imgHeight + 5, imgWidth, imgHeight);
                            imgHeight = p.Height;
                            imgWidth = p.Width;
                            imgTop = p.Top;
                            imgLeft = p.Left;
                            nImageInserted += 1;
                        }
                    }
                }

                // Save the result and exit
                wb.SaveDocument(resultFilePath);
                return true;
            }
            catch (Exception e)
            {
                LastErrorText = $"internal error: {e.Message}";
                return false;
            }
        }

        /// <summary>
        /// Writes each guest to consecutive rows in fixed columns and saves. The file checks and
        /// error reporting are the same as in CreateOfficial, and no placeholders are searched.
        /// </summary>
        [ComVisible(true)]
        public bool CreateCDWS(string xlsTemplateFilePath, string jsonDataFilePath, string resultFilePath)
        {
            if (!File.Exists(xlsTemplateFilePath))
            {
                LastErrorText = $"template file [{xlsTemplateFilePath}] not found";
                return false;
            }

            if (!File.Exists(jsonDataFilePath))
            {
                LastErrorText = $"data file [{jsonDataFilePath}] not found";
                return false;
            }

            try
            {
                // Create a new workbook and load the file template
                using Workbook wb = new Workbook();
                if (!wb.LoadDocument(xlsTemplateFilePath))
                {
                    LastErrorText = $"can't load template file [{xlsTemplateFilePath}]";
                    return false;
                }
                // Set the unit of the measurement
                wb.Unit = DevExpress.Office.DocumentUnit.Centimeter;

                // Access the first worksheet
                sheet = wb.Worksheets[0];

                // Deserialize the JSON data
                Excursion exc = JsonConvert.DeserializeObject<Excursion>(File.ReadAllText(jsonDataFilePath));

                // Row indexes are zero-based, so writing starts at the second row and leaves the
                // first untouched; three guests fill indexes 1, 2 and 3.
                int rn = 1;
                foreach (var guest in exc.guests)
                {
                    sheet.Rows[rn]["A"].Value = guest.firstName;
                    sheet.Rows[rn]["B"].Value = guest.lastName;
                    sheet.Rows[rn]["C"].Value = guest.birthDate.HasValue ? (CellValue)guest.birthDate.Value : null;
                    sheet.Rows[rn]["D"].Value = guest.nationality;
                    // Only the exact codes "F" and "M" are translated; any other value, including
                    // lowercase or null, gives an empty cell.
                    sheet.Rows[rn]["E"].Value = guest.gender == "F" ? "Female" : guest.gender == "M" ? "Male" : "" ;
                    sheet.Rows[rn]["F"].Value = guest.docNumber;
                    sheet.Rows[rn]["G"].Value = guest.CdwsActivity;
                    sheet.Rows[rn]["H"].Value = guest.hotel;
                    sheet.Rows[rn]["I"].Value = guest.room;
                    sheet.Rows[rn]["J"].Value = guest.CdwsRespPassport;
                    sheet.Rows[rn]["K"].Value = guest.CdwsRespNationality;
                    rn += 1;
                }

                // Save the result and exit
                wb.SaveDocument(resultFilePath);

                return true;
            }
            catch (Exception e)
            {
                LastErrorText = $"internal error: {e.Message}";
                return false;
            }
        }

        /// <summary>
        /// Finds the one cell containing tokenName and writes srcField of each object into it and
        /// the cells below. It stops after the count given by the token's third colon-separated
        /// part, or after one object when that part is absent or does not parse.
        /// </summary>
        private void SubstList(CellRange range, string tokenName, object[] srcObjects, string srcField)
        {
            Cell c1 = null;
            string rawTokenName = string.Empty;
            short numberOfObjectsToSubst = 0;
            short numberOfObjectsSubst = 0;

            // The default search options only need the cell to contain tokenName, so "guest:name"
            // finds "{guest:name:20}". With no match or more than one match, nothing is changed.
            var searchResults = range.Search(tokenName);
            if (searchResults.Count() == 1)
            {
                c1 = searchResults.First();
                numberOfObjectsToSubst = 1;
                // Example: "{guest:name:20}" becomes "guest:name:20", whose third part gives a
                // count of 20, while "{guest:name}" has two parts and keeps the count of 1.
                rawTokenName = c1.Value.ToString().Replace("{", "").Replace("}", "");
                if (rawTokenName.Split(':').Count() > 2)
                {
                    try
                    {
                        // A third part that is not a number in the Int16 range leaves the count at
                        // 1.
                        numberOfObjectsToSubst = Convert.ToInt16(rawTokenName.Split(':')[2]);
                    }
                    catch(Exception)
                    {
                        // do nothing
                    }
                }

                numberOfObjectsSubst = 0;
                // An empty list clears the token cell. A null list throws, and the caller's catch
                // reports it.
                if (srcObjects.Count() == 0)
                {
                    c1.Value = string.Empty;
                    return;
                }

                foreach (var dataObject in srcObjects)
                {
                    c1.Value = MiroRio.Utils.GetPropValueString(dataObject, srcField);
                    numberOfObjectsSubst += 1;
                    // The count is checked after each write and before moving down, so a count of
                    // 3 with five objects writes exactly three rows. With fewer objects than the
                    // count, the rows left below keep their template contents.
                    if (numberOfObjectsSubst == numberOfObjectsToSubst)
                        break;
                    // The next cell comes from the shared sheet, directly below in the same
                    // column, and may lie outside range.
                    c1 = sheet[c1.RowIndex + 1, c1.ColumnIndex];
                }
            }
        }

        /// <summary>
        /// Writes newValue as text into every cell that options match. Null becomes empty text, a
        /// DateTime is written as dd/MM/yy, and any other value uses its ToString.
        /// </summary>
        private void SubstValue(CellRange range, string searchString, object newValue, SearchOptions options)
        {
            string runtimeValue = string.Empty;
            if (newValue != null)
            {
                if (newValue.GetType() == typeof(DateTime))
                    runtimeValue = ((DateTime)newValue).ToString("dd/MM/yy");
                else
                    runtimeValue = newValue.ToString();
            }

            foreach (var c in range.Search(searchString, options))
            {
                c.Value = runtimeValue; // Update the cell value if it contains the target value
            }
        }
    }
}
