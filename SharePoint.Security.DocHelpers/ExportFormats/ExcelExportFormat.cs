/*
 * Writes an audit report as an .xlsx workbook by copying a template workbook into an AuditResults
 * folder under the current directory and then filling three of its named sheets. Export builds the
 * paths and copies the file, and CreateExcelFile then opens the copy once. It fills Summary from
 * the key/value pairs, and fills Results and AppSettings from the rule data split on IsAppSetting.
 * Summary values go into rows and cells the template already contains, while rule rows are
 * appended as new rows of inline-string cells. The template must hold all three sheets, since each
 * is looked up by name with First.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace SharePoint.Security.DocHelpers.ExportFormats
{
    public class ExcelExportFormat : IExportFormat
    {
        public string Export(IEnumerable<KeyValuePair<string, string>> summaryInfo, IEnumerable<RuleData> ruleData)
        {
            // The hh-mm-ss-tt pattern is a 12-hour clock plus an AM/PM marker, so two exports
            // within the same second get the same name and the later copy overwrites the earlier.
            var fileName = string.Format("Report-{0:yyyy-MM-dd_hh-mm-ss-tt}.xlsx", DateTime.Now);
            var path = string.Format(@"{0}\AuditResults\{1}",
                Directory.GetCurrentDirectory(), fileName);
            var template = string.Format(@"{0}\ExportFormats\Templates\ExcelExportFormat.xlsx",
               Directory.GetCurrentDirectory());
            // The folder must exist before File.Copy, which does not create missing directories.
            if (!Directory.Exists(Directory.GetCurrentDirectory() + @"\AuditResults"))
            {
                Directory.CreateDirectory(Directory.GetCurrentDirectory() + @"\AuditResults");
            }

            // The overwrite flag replaces any report of the same name; only the copy is opened for
            // writing, never the template.
            File.Copy(template, path, true);
            CreateExcelFile(path, summaryInfo, ruleData);
            return path;
        }

        private void CreateExcelFile(string localPath, IEnumerable<KeyValuePair<string, string>> summaryInfo, IEnumerable<RuleData> ruleData)
        {
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(localPath, true))
            {
                // First throws InvalidOperationException if the template has no sheet with this
                // exact name.
                string relId = doc.WorkbookPart.Workbook.Descendants<Sheet>().First(s => s.Name == "Summary").Id;
                WorksheetPart worksheetPart = (WorksheetPart)doc.WorkbookPart.GetPartById(relId);
                SheetData sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
                AddHeaderValues(sheetData, summaryInfo);

                relId = doc.WorkbookPart.Workbook.Descendants<Sheet>().First(s => s.Name == "Results").Id;
                worksheetPart = (WorksheetPart)doc.WorkbookPart.GetPartById(relId);
                sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
                // Where is lazy, so ruleData is enumerated once per sheet; AddResults materialises
                // each filtered sequence with ToArray.
                AddResults(sheetData, ruleData.Where(s => s.IsAppSetting == false));

                relId = doc.WorkbookPart.Workbook.Descendants<Sheet>().First(s => s.Name == "AppSettings").Id;
                worksheetPart = (WorksheetPart)doc.WorkbookPart.GetPartById(relId);
                sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
                AddResults(sheetData, ruleData.Where(s => s.IsAppSetting == true));
            }
        }
        /// <summary>
        /// Appends one row per rule after the existing sheet data, numbering from row 2. Columns A
        /// to C are always written and column D only for rules that are not app settings, so
        /// Results rows get four cells and AppSettings rows get three.
        /// </summary>
        private void AddResults(SheetData sheetData, IEnumerable<RuleData> ruleData)
        {
            RuleData[] data = ruleData as RuleData[] ?? ruleData.ToArray();
            UInt32Value excelCellStyle = 0;
            int rowIndex = 2;
            foreach (RuleData r in data)
            {
                Row newRow = new Row {RowIndex = (uint) rowIndex};
                newRow.AppendChild(CreateExcelCell(rowIndex, "A", r.Category, excelCellStyle));
                newRow.AppendChild(CreateExcelCell(rowIndex, "B", r.Description, excelCellStyle));
                newRow.AppendChild(CreateExcelCell(rowIndex, "C", r.Status, excelCellStyle));

                if (r.IsAppSetting == false)
                {
                    newRow.AppendChild(CreateExcelCell(rowIndex, "D", r.MoreInfo, excelCellStyle));
                }
                sheetData.AppendChild(newRow);
                rowIndex++;
            }
            
        }
        /// <summary>
        /// Builds an inline-string cell, so no shared-string table is touched; Preserve keeps
        /// leading and trailing spaces. For row 5 and column "B" the reference is B5.
        /// </summary>
        private static Cell CreateExcelCell(int rowIndex, string columnConstant, string cellText, UInt32Value style)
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
        /// <summary>
        /// Writes into a cell the template already has. rowIndex and cellIndex are zero-based child
        /// positions, and if either element is not a Row or a Cell the method returns without
        /// writing. The inline string is appended to the cell's existing children, and the cell's
        /// style is left as it was.
        /// </summary>
        private static void FillStringDataInExistingExcelRow(SheetData sheetData, int rowIndex, int cellIndex, string cellReference, string cellText)
        {
            if (!(sheetData.ChildElements[rowIndex] is Row)) return;
            var row = sheetData.ChildElements[rowIndex] as Row;

            if (!(row.ChildElements[cellIndex] is Cell)) return;
            Cell cell = row.ChildElements[cellIndex] as Cell;
            cell.DataType = CellValues.InlineString;
            cell.CellReference = cellReference;

            InlineString inlineString = new InlineString();
            Text t = new Text {Text = cellText};
            t.Space = SpaceProcessingModeValues.Preserve;

            inlineString.AppendChild(t);
            cell.AppendChild(inlineString);
        }

        /// <summary>
        /// Turns each summary pair into two cells, the key at column 0 and the value at column 1,
        /// at child positions counting from 1. References add one to the position, so the first
        /// pair lands at child 1 as A2 and B2, and the second at child 2 as A3 and B3. Style 3 is
        /// recorded here, but FillStringDataInExistingExcelRow does not apply it.
        /// </summary>
        private IEnumerable<ExcelCellData> CreateSummary(IEnumerable<KeyValuePair<string, string>> summaryData)
        {
            List<ExcelCellData> excelCellDatas = new List<ExcelCellData>();
            int rowIndex = 1;
            UInt32Value excelCellStyle = 3;
            foreach (var keyValuePair in summaryData)
            {
                string key = keyValuePair.Key;
                string value = keyValuePair.Value;
                string celA = string.Format("{0}{1}", "A", rowIndex + 1);
                string celB = string.Format("{0}{1}", "B", rowIndex + 1);
                excelCellDatas.Add(new ExcelCellData(rowIndex, 0, celA, excelCellStyle, key));
                excelCellDatas.Add(new ExcelCellData(rowIndex, 1, celB, excelCellStyle, value));
                rowIndex++;
            }

            return excelCellDatas;
        }

        /// <summary>
        /// Nothing new is created here, so every summary pair needs a matching row and cell already
        /// built into the template's Summary sheet.
        /// </summary>
        private void AddHeaderValues(SheetData sheetData, IEnumerable<KeyValuePair<string, string>> summaryData)
        {
             IEnumerable<ExcelCellData> excelCellDatas = CreateSummary(summaryData);
            foreach (ExcelCellData excelCellData in excelCellDatas)
            {
                FillStringDataInExistingExcelRow(sheetData, excelCellData.RowIndex, excelCellData.ColumnIndex, excelCellData.Reference, excelCellData.Value);
                   
            }
        }
    }
}
