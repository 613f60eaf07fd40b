/*
 * Holds one message that ExcelHelper.AddErrors writes to the Errors sheet.
 */
namespace SharePoint.Security.DocHelpers.ExportFormats
{
    public class ErrorInfo
    {
        public string Message { get; set; }

        public ErrorInfo(string msg)
        {
            Message = msg;
        }
    }
}
