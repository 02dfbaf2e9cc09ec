/*
 * Reads the list templates of one web and returns each one as just its feature Id and name.
 */
using EvroZa.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvroZa.Network
{
    internal partial class DefaultArcWebServiceForBackup
    {
        private class ArcListTemplate : IArcListTemplate
        {
            public Guid Id { get; set; }

            public string Name { get; set; }
        }

        public IEnumerable<IArcListTemplate> LoadWebListTemplates(IArcWeb web)
        {
            IEnumerable<IArcListTemplate> templates = null;
            // The query runs through the context pool of RootUrl against web.Url. Because
            // templates is assigned only inside the delegate, it stays null if the delegate never
            // reaches its last line.
            SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(
                web.Url,
                (context) =>
                {
                    var result = context.LoadQuery(context.Web.ListTemplates);
                    context.ExecuteQuery();
                    // ToList builds the results while the context is still in use.
                    templates = result.Select(t => new ArcListTemplate { Id = t.FeatureId, Name = t.Name }).ToList();
                },
                "Load web [{0}] list templates",
                web.Url);
            return templates;
        }
    }
}
