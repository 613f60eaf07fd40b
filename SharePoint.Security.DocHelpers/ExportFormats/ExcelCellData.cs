/*
 * Carries one cell's position, reference, style and text from CreateSummary to
 * FillStringDataInExistingExcelRow in ExcelExportFormat.
 */
using DocumentFormat.OpenXml;

namespace SharePoint.Security.DocHelpers.ExportFormats
{
    public class ExcelCellData
    {
        public ExcelCellData(int rowIndex, int columnIndex, string reference, UInt32Value style, string value)
        {
            RowIndex = rowIndex;
            ColumnIndex = columnIndex;
            Reference = reference;
            Style = style;
            Value = value;
        }
        /// <summary>
        /// As ExcelExportFormat uses them, RowIndex and ColumnIndex are zero-based child positions,
        /// kept apart from a Reference such as B2.
        /// </summary>
        public int RowIndex{ get; set; }
        public int ColumnIndex { get; set; }
        public string Reference { get; set; }
        public string Value { get; set; }
        public UInt32Value Style { get; set; }
    }
}
