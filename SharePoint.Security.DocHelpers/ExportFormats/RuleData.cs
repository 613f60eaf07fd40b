namespace SharePoint.Security.DocHelpers.ExportFormats
{
    public class RuleData
    {
        public RuleData(string category, string desc, string status, string info, bool isAppSetting)
        {
            Category = category;
            Description = desc;
            Status = status;
            MoreInfo = info;
            IsAppSetting = isAppSetting;
        }
        public string Category { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public string MoreInfo { get; set; }
        /// <summary>
        /// In case of mixed results, we need a toggle to divide the data properly.
        /// </summary>
        public bool IsAppSetting { get; set; }

    }
}
