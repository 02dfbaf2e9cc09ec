/*
 * Text form of a site object being browsed, built by Serialize and read back by Deserialize.
 */
using System;
using EvroZa.Model;

namespace EvroZa.Util
{
    /// <summary>
    /// An object of the site being browsed for backup: {rootUrl};{type}:{id};url:{currentUrl}
    /// </summary>
    public class UrlAndGuid
    {
        private const string UrlPrefix = ";url:";

        public UrlAndGuid(SPItemType type, string rootUrl, Guid id, string url)
        {
            Type = type;
            RootUrl = rootUrl;
            Guid = id;
            CurrentUrl = url;
        }

        public SPItemType Type { get; private set; }
        public string RootUrl { get; private set; }
        public Guid Guid { get; private set; }
        public string CurrentUrl { get; private set; }

        public string Serialize()
        {
            // A null RootUrl or CurrentUrl is written as empty text by string.Format.
            return string.Format("{0};{1}:{2}{3}{4}", RootUrl, Type.ToString().ToLowerInvariant(), Guid, UrlPrefix, CurrentUrl);
        }

        public static UrlAndGuid Deserialize(string value)
        {
            // The first ";url:" ends the type part, so everything after it, separators included,
            // becomes CurrentUrl; the last ';' before it starts the type part. For example,
            // "r;web:G;url:/s/a" gives root "r", type web, id G and url "/s/a".
            int urlIndex = value.IndexOf(UrlPrefix, StringComparison.Ordinal);
            int typeIndex = urlIndex < 0 ? -1 : value.LastIndexOf(';', urlIndex - 1);
            var typeAndId = typeIndex < 0 ? null : value.Substring(typeIndex + 1, urlIndex - typeIndex - 1).Split(':');
            if (typeAndId == null || typeAndId.Length != 2)
            {
                throw new FormatException(string.Format("[{0}] is not a UrlAndGuid.", value));
            }
            return new UrlAndGuid((SPItemType)Enum.Parse(typeof(SPItemType), typeAndId[0], true), value.Substring(0, typeIndex),
                Guid.Parse(typeAndId[1]), value.Substring(urlIndex + UrlPrefix.Length));
        }
    }
}
