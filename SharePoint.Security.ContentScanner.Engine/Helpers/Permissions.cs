using System.Linq;
using Microsoft.SharePoint.Client;

namespace SharePoint.Security.ContentScanner.Engine.Helpers
{
    public static partial class Helper
    {
        /// <summary>
        /// Gets the role assignments of the file's list item as "Member: Role, Role; Member: Role",
        /// or an empty string where there are none.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public static string GetPermissions(File file, ClientContext ctx)
        {
            var roleAssignments = ctx.Web.GetFileByServerRelativeUrl(file.ServerRelativeUrl).ListItemAllFields.RoleAssignments;
            ctx.Load(roleAssignments, assignments => assignments.Include(a => a.Member, a => a.RoleDefinitionBindings));
            ctx.ExecuteQuery();
            return string.Join("; ", roleAssignments.Select(a =>
                a.Member.Title + ": " + string.Join(", ", a.RoleDefinitionBindings.Select(r => r.Name))));
        }
    }
}
