/*
 * Declares restore-time lookups against SharePoint: a Web found by URL and Guid, and a list
 * template found by its feature Guid.
 */
using Pellara.Office365.SharePoint;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using System;

namespace EvroZa
{
    public interface IWebServiceNetworkForRestore
    {
        Web QueryWeb(string webUrl, Guid webId);

        ListTemplate GetListTemplate(Web web, Guid listTemplateFeatureId);
    }
}
