/*
 * Fills a content-scan workbook made from the ContentScanResult.xlsx template. CreateScanExcelFile
 * must run first to copy the template to the target path. Each Add method then opens that file,
 * finds one sheet by name, appends one row per item below the sheet's last existing row, and
 * closes the document when the using block ends. Because every call reads the current last row,
 * calling an Add method twice puts the second batch after the first. Every cell is an inline
 * string with style 0.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace SharePoint.Security.DocHelpers.ExportFormats
{
    public class ExcelHelper
    {
        /// <summary>
        /// Overwrites any file already at excelFileFullPath and discards rows added earlier. The
        /// template path follows the process working directory.
        /// </summary>
        public void CreateScanExcelFile(string excelFileFullPath)
        {
            // Copy the Excel template to 'excelFileFullPath'
            string sourceFile = string.Format(@"{0}\ExportFormats\Templates\ContentScanResult.xlsx",
                Directory.GetCurrentDirectory());
            File.Copy(sourceFile, excelFileFullPath, true);
        }

        /// <summary>
        /// Writes each SummaryInfo with its Key in column A and its Value in column B of the
        /// Summary sheet.
        /// </summary>
        public void AddSummary(string excelFileName, List<SummaryInfo> ScanSummary)
        {
            // Row 2 is used only when the sheet has no rows; otherwise numbering continues from
            // the last row, so if the last row is 3 the first new row is 4.
            uint rowIndex = 2;
            UInt32Value excelCellStyle = 0;
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(excelFileName, true))
            {
                // First throws InvalidOperationException if no sheet has this exact name, and that
                // happens before anything is written.
                string relId =
                    doc.WorkbookPart.Workbook.Descendants<Sheet>().First(s => s.Name == "Summary").Id;
                WorksheetPart worksheetPart = (WorksheetPart)doc.WorkbookPart.GetPartById(relId);
                SheetData sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
                // LastOrDefault takes the last Row element in document order, which is the highest
                // index as long as rows were appended in ascending order.
                Row row = sheetData.Elements<Row>().LastOrDefault();
                if (row != null)
                    rowIndex = row.RowIndex + 1;
                foreach (SummaryInfo s in ScanSummary)
                {
                    Row newRow = new Row();
                    newRow.RowIndex = rowIndex;
                    newRow.AppendChild(CreateExcelCell(rowIndex, "A", s.Key, excelCellStyle));
                    newRow.AppendChild(CreateExcelCell(rowIndex, "B", s.Value, excelCellStyle));
                    sheetData.AppendChild(newRow);

                    rowIndex++;

                }
            }
        }
        /// <summary>
        /// Uses the same row logic as AddSummary but targets the sheet named Pattern Summary, space
        /// included.
        /// </summary>
        public void AddPatternSummary(string excelFileName, List<SummaryInfo> ScanPatternSummary)
        {
            uint rowIndex = 2;
            UInt32Value excelCellStyle = 0;
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(excelFileName, true))
            {
                string relId =
                    doc.WorkbookPart.Workbook.Descendants<Sheet>().First(s => s.Name ==
                        "Pattern Summary").Id;
                WorksheetPart worksheetPart = (WorksheetPart)doc.WorkbookPart.GetPartById(relId);
                SheetData sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
                Row row = sheetData.Elements<Row>().LastOrDefault();
                if (row != null)
                    rowIndex = row.RowIndex + 1;
                foreach (SummaryInfo s in ScanPatternSummary)
                {
                    Row newRow = new Row();
                    newRow.RowIndex = rowIndex;
                    newRow.AppendChild(CreateExcelCell(rowIndex, "A", s.Key, excelCellStyle));
                    newRow.AppendChild(CreateExcelCell(rowIndex, "B", s.Value, excelCellStyle));
                    sheetData.AppendChild(newRow);

                    rowIndex++;

                }

            }


        }
        /// <summary>
        /// Uses one column only: each message goes into column A of the Errors sheet. An empty
        /// sequence adds no rows, but the file is still opened and closed.
        /// </summary>
        public void AddErrors(string excelFileName, IEnumerable<ErrorInfo> errors)
        {
            uint rowIndex = 2;
            UInt32Value excelCellStyle = 0;
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(excelFileName, true))
            {
                string relId =
                    doc.WorkbookPart.Workbook.Descendants<Sheet>().First(s => s.Name ==
                        "Errors").Id;
                WorksheetPart worksheetPart = (WorksheetPart)doc.WorkbookPart.GetPartById(relId);
                SheetData sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
                Row row = sheetData.Elements<Row>().LastOrDefault();
                if (row != null)
                    rowIndex = row.RowIndex + 1;
                foreach (var error in errors)
                {
                    Row newRow = new Row();
                    newRow.RowIndex = rowIndex;
                    newRow.AppendChild(CreateExcelCell(rowIndex, "A", error.Message, excelCellStyle));
                    sheetData.AppendChild(newRow);

                    rowIndex++;

                }
            }
        }
        /// <summary>
        /// Columns are A FileFullName, B MatchingContent, C Pattern, D FileType, E Permissions and
        /// F MoreInfo, an order that differs from the property order in ScanResult.
        /// </summary>
        public void AddResults(string excelFileName, IEnumerable<ScanResult> results)
        {
            uint rowIndex = 2;
            UInt32Value excelCellStyle = 0;
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(excelFileName, true))
            {
                string relId =
                    doc.WorkbookPart.Workbook.Descendants<Sheet>().First(s => s.Name ==
                        "Scan Results").Id;
                WorksheetPart worksheetPart = (WorksheetPart)doc.WorkbookPart.GetPartById(relId);
                SheetData sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
                Row row = sheetData.Elements<Row>().LastOrDefault();
                if (row != null)
                    rowIndex = row.RowIndex + 1;
                foreach (var res in results)
                {
                    Row newRow = new Row();
                    newRow.RowIndex = rowIndex;
                    newRow.AppendChild(CreateExcelCell(rowIndex, "A", res.FileFullName, excelCellStyle));
                    newRow.AppendChild(CreateExcelCell(rowIndex, "B", res.MatchingContent, excelCellStyle));
                    newRow.AppendChild(CreateExcelCell(rowIndex, "C", res.Pattern, excelCellStyle));
                    newRow.AppendChild(CreateExcelCell(rowIndex, "D", res.FileType, excelCellStyle));
                    newRow.AppendChild(CreateExcelCell(rowIndex, "E", res.Permissions, excelCellStyle));
                    newRow.AppendChild(CreateExcelCell(rowIndex, "F", res.MoreInfo, excelCellStyle));
                    sheetData.AppendChild(newRow);

                    rowIndex++;

                }
            }
        }
        /// <summary>
        /// Same as ExcelExportFormat.CreateExcelCell but takes a uint row, matching Row.RowIndex
        /// here; the invariant culture keeps the reference digits plain, as in E12.
        /// </summary>
        private static Cell CreateExcelCell(uint rowIndex, string columnConstant, string cellText, UInt32Value style)
        {

            Cell cell = new Cell
            {
                DataType = CellValues.InlineString,
                StyleIndex = style,
                CellReference = columnConstant + rowIndex.ToString(CultureInfo.InvariantCulture)
            };
            InlineString inlineString = new InlineString();
            Text t = new Text {Text = cellText};
            t.Space = SpaceProcessingModeValues.Preserve;
            inlineString.AppendChild(t);
            cell.AppendChild(inlineString);
            return cell;
        }
    }
}
