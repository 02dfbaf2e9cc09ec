/*
 * Keeps one list field's value, type and key, and reads typed values out of a key-to-value
 * dictionary through a parser chosen by the entry's FieldType. Each static lookup returns a
 * default, 0 or null, when the key is missing or the parser for that type is not the requested
 * kind, so callers cannot tell a missing field from an empty one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;

namespace EvroZa.Network.Model
{
    public class ValuesOfField
    {
        public ValuesOfField() { }
        public ValuesOfField(FieldType fieldType, string fieldKey)
        {
            FieldType = fieldType;
            FieldKey = fieldKey;
        }

        public FieldType FieldType { get; set; }
        public string FieldStringOfType { get; set; }
        public string FieldValue { get; set; }
        public string OtherValue { get; set; }
        public string FieldKey { get; set; }
        public bool IsNull { get; set; }

        public override string ToString()
        {
            // Json.NET writes every public property, so the result is a JSON object rather than
            // just the value.
            return JsonConvert.SerializeObject(this);
        }
#region ========================== value parser ===================================//
        private static TParser GetParser<TParser>(ValuesOfField value)
            where TParser : ValueParser
        {
            // The as cast gives null when the parser for this FieldType is not a TParser, and
            // every caller turns that null into its default.
            return ValueParser.GetInstance(value.FieldType) as TParser;
        }
        /// <summary>
        /// 0 doubles as the no-user marker, which GetUserValue then maps to null.
        /// </summary>
        internal static int GetUserId(string userFieldName, Dictionary<string, ValuesOfField> fieldKeyToValue)
        {
            if (fieldKeyToValue.TryGetValue(userFieldName, out ValuesOfField valueOfUserField))
            {
                var userParser = GetParser<ValueParser.UserParser>(valueOfUserField);
                if (userParser == null)
                    return 0;

                return userParser.GetFieldUserValue(valueOfUserField);
            }
            return 0;
        }

        /// <summary>
        /// For example, 0 gives null and 7 gives a FieldUserValue whose LookupId is 7.
        /// </summary>
        internal static FieldUserValue GetUserValue(int userId)
        {
            if (userId == 0)
                return null;

            return new FieldUserValue{LookupId = userId};
        }

        public static string GetStringValue(string fieldName, Dictionary<string, ValuesOfField> fieldKeyToValue)
        {
            if (fieldKeyToValue.TryGetValue(fieldName, out ValuesOfField stringValue))
            {
                var stringParser = GetParser<ValueParser.StringParser>(stringValue);
                if (stringParser == null)
                    return null;
                return stringParser.GetStringValue(stringValue);
            }
            return null;
        }

        /// <summary>
        /// A null result covers a missing key, a non-date parser, and whatever GetDateTime itself
        /// returns.
        /// </summary>
        internal static DateTime? GetDateTimeValue(string fieldName, Dictionary<string, ValuesOfField> fieldKeyToValue)
        {
            if (fieldKeyToValue.TryGetValue(fieldName, out ValuesOfField dateFieldValue))
            {
                var dateTimeParser = GetParser<ValueParser.DateTimeParser>(dateFieldValue);
                if (dateTimeParser == null)
                    return null;
                return dateTimeParser.GetDateTime(dateFieldValue);
            }
            return null;
        }
        #endregion ====================================================================//
    }
}
