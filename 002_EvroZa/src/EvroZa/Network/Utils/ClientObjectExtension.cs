/*
 * Extension helpers for SharePoint client objects and for stored settings. They test whether a
 * server object exists, turn a string dictionary to and from a JSON list of Key/Value pairs, map
 * view type names to ViewType case-insensitively through a lazily built table, and turn view field
 * lists to and from JSON arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using EvroZa.Util;
using Newtonsoft.Json;
using EvroZa.Model;
using Pellara.Office365;

namespace EvroZa.Network.Utils
{
    public static class ClientObjectExtension
    {
        /// <summary>
        /// ServerObjectIsNull is null when the server has not reported on the object, and that
        /// counts as valid; only an explicit true makes the object invalid.
        /// </summary>
        public static bool IsClientObjectValid(this ClientObject obj)
        {
            if (!obj.ServerObjectIsNull.HasValue)
            {
                return true;
            }

            if (obj.ServerObjectIsNull.HasValue)
            {
                if (obj.ServerObjectIsNull.Value)
                {
                    return false;
                }
            }
            return true;
        }



        public static bool EnableAttachment(this List list)
        {
            return list.EnableAttachments;
        }

        public static bool IsDocument(this IArcList list)
        {
            return list.BaseTemplate.IsDocument();
        }

        /// <summary>
        /// Writes each pair as a MyDict object, so a dictionary with key "a" and value "1" becomes
        /// [{"Key":"a","Value":"1"}].
        /// </summary>
        public static string ConvertDataSourceToStr(this IDictionary<string, string> dataSourceProperties)
        {
            List<MyDict> list = new List<MyDict>(dataSourceProperties.Count);
            foreach (var item in dataSourceProperties)
            {
                list.Add(new MyDict { Key = item.Key, Value = item.Value });
            }

            return JsonConvert.SerializeObject(list);
        }

        public static Dictionary<string, string> ConvertStrToDataSource(this string dataSourceValues)
        {
            // Null or empty input gives an empty dictionary; a repeated Key in the JSON makes
            // Dictionary.Add throw.
            if (string.IsNullOrEmpty(dataSourceValues))
            {
                return new Dictionary<string, string>(0);
            }
            List<MyDict> list = JsonConvert.DeserializeObject<List<MyDict>>(dataSourceValues);
            Dictionary<string, string> dataSource = new Dictionary<string, string>(list.Count);
            foreach (var item in list)
            {
                dataSource.Add(item.Key, item.Value);
            }

            return dataSource;
        }

        #region 构建ViewType 与枚举ViewType的映射表
        private static Dictionary<string, ViewType> _strToViewType = null;

        private static LockObject _lockViewType = new LockObject();

        /// <summary>
        /// Double-checked lazy build: the table is filled in a local and only then published, so a
        /// reader outside the lock never sees a half-built dictionary.
        /// </summary>
        private static void InitViewType()
        {
            if (_strToViewType == null)
            {
                lock (_lockViewType)
                {
                    if (_strToViewType == null)
                    {
                        Dictionary<string, ViewType> temp = new Dictionary<string, ViewType>(8);
                        Type typeViewType = typeof(ViewType);
                        // Enum names are stored lower-cased, and TryGetViewType lower-cases its
                        // input, so the lookup ignores case.
                        foreach (int val in Enum.GetValues(typeViewType))
                        {
                            temp.Add(Enum.GetName(typeViewType, val).ToLower(), (ViewType)val);
                        }

                        _strToViewType = temp;
                    }
                }
            }
        }

        public static bool TryGetViewType(this string viewTypeStr, out ViewType result)
        {
            InitViewType();
            return _strToViewType.TryGetValue(viewTypeStr.ToLower(), out result);
        }

        #endregion

        /// <summary>
        /// Expects a JSON array of strings, the form written by GetViewFieldsStr.
        /// </summary>
        public static IEnumerable<string> GetViewFields(this string viewFields)
        {
            return JsonConvert.DeserializeObject<List<string>>(viewFields);
        }

        public static string GetViewFieldsStr(this IEnumerable<string> viewFields)
        {
            return JsonConvert.SerializeObject(new List<string>(viewFields));
        }
    }

    /// <summary>
    /// Key/Value pair shape used as the JSON element for data source properties.
    /// </summary>
    public class MyDict
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
