/*
 * Turns the host's tables into the request NE needs to sync the hall layout, with one section per
 * distinct section id, each holding its tables. With no tables it returns false, a null request
 * and a reason for the log. The request is built once from a single GetTables call.
 */
using System.Linq;

namespace Resto.Front.Api.RennoZa
{
    /// <summary>
    /// Builds NE's copy of the hall layout from the host's sections and tables.
    /// </summary>
    internal static class IikoOrganizationSnapshotProvider
    {
        public static bool TryBuildTablesSyncRequest(out NeTablesSyncRequest request, out string reason)
        {
            request = null;
            reason = null;

            var tables = PluginContext.Operations.GetTables();
            if (tables.Count == 0)
            {
                reason = "the terminal has no tables";
                return false;
            }

            // Tables are grouped by section id, not by name, and the section name is taken from
            // the first table of each group. Ids are sent as their ToString text, which is the
            // same text UiController uses as a table point. For example, two sections holding 3
            // and 4 tables give 2 sections and 7 tables.
            request = new NeTablesSyncRequest
            {
                Sections = tables.GroupBy(t => t.Section.Id)
                    .Select(g => new NeTablesSyncSection
                    {
                        Id = g.Key.ToString(),
                        Name = g.First().Section.Name,
                        Tables = g.Select(t => new NeTablesSyncTable { Id = t.Id.ToString(), Number = t.Number, Name = t.Name }).ToList()
                    })
                    .ToList()
            };
            return true;
        }
    }
}
