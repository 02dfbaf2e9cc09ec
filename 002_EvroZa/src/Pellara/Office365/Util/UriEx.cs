using System;

namespace Pellara.Office365.Util
{
    /// <summary>
    /// A URL compared as SharePoint does: case-insensitively and without a trailing '/'.
    /// </summary>
    public class UriEx
    {
        public enum UrlRelationShipDetail
        {
            Unrelated,
            Same,
            /// <summary>The first URL is an ancestor of the second.</summary>
            Parent,
            /// <summary>The first URL is a descendant of the second.</summary>
            Child
        }

        private readonly string _url;

        public UriEx(string url)
        {
            _url = url ?? string.Empty;
        }

        private string Normalized
        {
            get { return _url.TrimEnd('/'); }
        }

        public int Length
        {
            get { return _url.Length; }
        }

        public override string ToString()
        {
            return _url;
        }

        public override bool Equals(object obj)
        {
            var other = obj as UriEx;
            return other != null && string.Equals(Normalized, other.Normalized, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Normalized);
        }

        public static bool operator ==(UriEx a, UriEx b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(UriEx a, UriEx b)
        {
            return !(a == b);
        }

        public static implicit operator UriEx(string url)
        {
            return url == null ? null : new UriEx(url);
        }

        public static implicit operator string(UriEx url)
        {
            return ReferenceEquals(url, null) ? null : url._url;
        }

        /// <summary>
        /// Joins two parts with one '/'.
        /// </summary>
        public static UriEx Combine(UriEx first, UriEx second)
        {
            var a = ReferenceEquals(first, null) ? string.Empty : first.Normalized;
            var b = ReferenceEquals(second, null) ? string.Empty : second._url.Trim('/');
            return new UriEx(b.Length == 0 ? a : a + "/" + b);
        }

        /// <summary>
        /// Removes part from url: from its start when fromStart (the rest, without leading '/'),
        /// otherwise from its end (the rest, without trailing '/'). False when url does not begin (end) with part.
        /// </summary>
        public static bool Sub(UriEx url, UriEx part, bool fromStart, out UriEx result)
        {
            result = null;
            if (ReferenceEquals(url, null) || ReferenceEquals(part, null))
            {
                return false;
            }
            var u = url.Normalized;
            var p = part.Normalized;
            if (fromStart)
            {
                if (!u.StartsWith(p, StringComparison.OrdinalIgnoreCase) || (p.Length > 0 && u.Length > p.Length && u[p.Length] != '/'))
                {
                    return false;
                }
                result = new UriEx(u.Substring(p.Length).Trim('/'));
                return true;
            }
            if (!u.EndsWith(p, StringComparison.OrdinalIgnoreCase)
                || (p.Length > 0 && u.Length > p.Length && p[0] != '/' && u[u.Length - p.Length - 1] != '/'))
            {
                return false;
            }
            result = new UriEx(u.Substring(0, u.Length - p.Length).TrimEnd('/'));
            return true;
        }

        public static UrlRelationShipDetail GetUrlRelationShipDetail(UriEx first, UriEx second)
        {
            int slashCount;
            return GetUrlRelationShipDetail(first, second, out slashCount);
        }

        /// <summary>
        /// How first stands to second; slashCount is the number of path levels between them (0 when Same or Unrelated).
        /// </summary>
        public static UrlRelationShipDetail GetUrlRelationShipDetail(UriEx first, UriEx second, out int slashCount)
        {
            slashCount = 0;
            if (ReferenceEquals(first, null) || ReferenceEquals(second, null))
            {
                return UrlRelationShipDetail.Unrelated;
            }
            if (first.Equals(second))
            {
                return UrlRelationShipDetail.Same;
            }
            UriEx rest;
            if (Sub(second, first, true, out rest))
            {
                slashCount = rest._url.Split('/').Length;
                return UrlRelationShipDetail.Parent;
            }
            if (Sub(first, second, true, out rest))
            {
                slashCount = rest._url.Split('/').Length;
                return UrlRelationShipDetail.Child;
            }
            return UrlRelationShipDetail.Unrelated;
        }

        /// <summary>
        /// True when a relation of slashCount levels is closer than the closest found so far.
        /// </summary>
        public static bool GetClosest(int slashCount, int closestSlashCount)
        {
            return slashCount < closestSlashCount;
        }
    }
}
