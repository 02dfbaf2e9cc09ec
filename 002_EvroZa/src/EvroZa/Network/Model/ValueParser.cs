/*
 * Converts SharePoint list item field values to and from ValuesOfField records, so that item
 * values can be stored and later written back to a ListItem. Each record holds a serialized string
 * (FieldValue), a type tag (OtherValue) and the field's type name. Each FieldType maps to one
 * shared parser instance in a lazily built table, and GetInstance picks the parser by the
 * FieldType stored in the record. SerializeValue(key, value, field) calls the protected
 * SerializeValue and SerializeOtherValue overrides, and DeserializeValue calls DeserializeValueEx;
 * both catch exceptions, log them and return null. SetItemValue drives the restore: it looks up
 * each stored record, deserializes it and assigns each non-null result to the item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Pellara.Office365.Log;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json;

namespace EvroZa.Network.Model
{
	/// <summary>
	/// Base of all field parsers; nested subclasses fix the FieldType through the constructor and
	/// override the protected hooks. A subclass that does not override SerializeValue uses
	/// value.ToString(), and one that does not override SerializeOtherValue stores an empty string
	/// as OtherValue.
	/// </summary>
	public abstract class ValueParser
	{
		/// <summary>
		/// Returns the stored string unchanged. Its constructor is protected, so it is used only
		/// through the field-specific subclasses below, which inherit the default ToString
		/// serialization.
		/// </summary>
		public class StringParser : ValueParser
        {
			protected StringParser(FieldType fieldType) : base(fieldType)
            {
            }

            protected override object DeserializeValueEx(ValuesOfField value)
            {
				if (value.IsNull)
                {
					return null;
                }
				return value.FieldValue;
            }

		};
		/// <summary>
		/// Serialization uses the base ToString, giving "True" or "False", which Convert.ToBoolean
		/// reads back; any other text throws FormatException, which DeserializeValue catches and
		/// turns into null.
		/// </summary>
		class BooleanParser : ValueParser
		{
			public BooleanParser() : base(FieldType.Boolean) { }
			protected BooleanParser(FieldType fieldType) : base(fieldType) { }

			protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                {
					return null;
                }
				return Convert.ToBoolean(value.FieldValue);
            }
        };

		/// <summary>
		/// Pairs with base ToString serialization: 42 is stored as "42" and Convert.ToInt32 returns
		/// 42. Text that is not an integer, or is out of Int32 range, throws and ends as null in
		/// DeserializeValue.
		/// </summary>
		class Int32Parser : ValueParser
		{
			protected Int32Parser(FieldType fieldType) : base(fieldType) { }

			protected override object DeserializeValueEx(ValuesOfField value)
			{
				if (value.IsNull)
				{
					return null;
				}
				return Convert.ToInt32(value.FieldValue);
			}
		};

		class DoubleParser : ValueParser
		{
			protected DoubleParser(FieldType fieldType) : base(fieldType) { }

			protected override object DeserializeValueEx(ValuesOfField value)
			{
				if (value.IsNull)
				{
					return null;
				}
				return Convert.ToDouble(value.FieldValue);
			}
		}
		/// <summary>
		/// Stores a DateTime as its Ticks count in decimal text rather than as a formatted date, so
		/// the value round-trips exactly and does not depend on culture; for example, 10000000
		/// ticks is one second after DateTime.MinValue. Kind is not stored, so a restored value has
		/// DateTimeKind.Unspecified.
		/// </summary>
		public class DateTimeParser : ValueParser
		{
			public DateTimeParser() : base(FieldType.DateTime) { }
			protected DateTimeParser(FieldType fieldType) : base(fieldType) { }

			/// <summary>
			/// Typed public form of DeserializeValueEx for callers that need a DateTime? directly;
			/// unlike DeserializeValue it has no try/catch, so non-numeric text throws to the
			/// caller.
			/// </summary>
			public DateTime? GetDateTime(ValuesOfField value)
            {
				if (value.IsNull)
				{
					return null;
				}
				return new DateTime(Convert.ToInt64(value.FieldValue));
			}

			protected override object DeserializeValueEx(ValuesOfField value)
			{
				if (value.IsNull)
				{
					return null;
				}
				return new DateTime(Convert.ToInt64(value.FieldValue));
			}

			/// <summary>
			/// Reached with a non-null value when called from the public SerializeValue, which
			/// checks for null first; the empty-string branch matters only for direct calls.
			/// </summary>
			protected override string SerializeValue(object value, Field field)
			{
				if (value == null)
                {
					return string.Empty;
                }
				return ((DateTime)value).Ticks.ToString();
            }

        }

		/// <summary>
		/// Returns null on both sides: the public SerializeValue then marks the record IsNull, and
		/// SetItemValue skips the field on restore.
		/// </summary>
		class EmptyParser : ValueParser
		{
			public EmptyParser(FieldType fieldType) : base(fieldType) { }
			protected override string SerializeValue(object value, Field field)
			{
				return null;
			}

			protected override object DeserializeValueEx(ValuesOfField value)
			{
				return null;
			}
        }

		class AllDayEventParser : BooleanParser
		{
			public AllDayEventParser() : base(FieldType.AllDayEvent) { }
		}

		class AttachmentsParser : EmptyParser
        {
			public AttachmentsParser() : base(FieldType.Attachments) { }
		}

		/// <summary>
		/// Keeps the result type of a calculated column in OtherValue, so the stored text can be
		/// turned back into the right CLR type.
		/// </summary>
		class CalculatedParser : StringParser
        {
			public CalculatedParser() : base(FieldType.Calculated) { }
            /// <summary>
            /// The tag is the OutputType enum name, e.g. "Number", which DeserializeValueEx maps
            /// back through TypeToStrDic.
            /// </summary>
            protected override string SerializeOtherValue(object value, Field field)
            {
				FieldCalculated fieldCalculated = field as FieldCalculated;
                if (fieldCalculated != null)
                {
					return fieldCalculated.OutputType.ToString();
				}
				LogFactory.LogInstance.WriteError(string.Format("not support the field type {0},{1}. can not serialize other value", field.FieldTypeKind, value));
				return null;
            }
            protected override string SerializeValue(object value, Field field)
            {
                if (value == null)
                {
					return null;
                }
				FieldCalculated fieldCalculated = field as FieldCalculated;
				if (fieldCalculated == null)
				{
					LogFactory.LogInstance.WriteError(string.Format("not support the field type {0},{1}. can not serialize", field.FieldTypeKind, value));
				}
                // Text, Boolean, Number and Currency use ToString; DateTime uses ticks to match
                // DateTimeParser. Other output types are logged and give null, which marks the
                // record IsNull.
                switch (fieldCalculated.OutputType)
                {
                    case FieldType.Text:
						return value.ToString();
                    case FieldType.DateTime:
						return ((DateTime)value).Ticks.ToString();
                    case FieldType.Boolean:
						return value.ToString();
                    case FieldType.Number:
						return value.ToString();
                    case FieldType.Currency:
						return value.ToString();
                    default:
						LogFactory.LogInstance.WriteError(string.Format("not support the field type {0},{1}, {2}.", field.FieldTypeKind, fieldCalculated.OutputType, value));
						break;
                }
				return null;
            }

            /// <summary>
            /// Example: OtherValue "Currency" with FieldValue "12.5" resolves to FieldType.Currency
            /// and returns 12.5 as a double. A missing tag, or a name that is not a FieldType,
            /// returns null.
            /// </summary>
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull || string.IsNullOrEmpty(value.OtherValue))
                {
					return null;
                }
				FieldType fieldType;
                if (!TypeToStrDic.TryGetValue(value.OtherValue, out fieldType))
                {
					LogFactory.LogInstance.WriteError(string.Format("not support the field type {0},{1}, {2}.", value.FieldType, value.OtherValue, value.FieldValue));
					return null;
                }
                switch (fieldType)
                {
                    // Unknown, Integer, Note and Counter leave the switch and fall through to the
                    // log below, so they are not restored.
                    case FieldType.Unknown:
						break;
                    case FieldType.Integer:
						break;
                    case FieldType.Text:
						return value.FieldValue;
                    case FieldType.Note:
						break;
                    case FieldType.DateTime:
						return new DateTime(Convert.ToInt64(value.FieldValue));
                    case FieldType.Counter:
						break;
                    case FieldType.Boolean:
						return Convert.ToBoolean(value.FieldValue);
                    case FieldType.Number:
						return Convert.ToDouble(value.FieldValue);
                    case FieldType.Currency:
						return Convert.ToDouble(value.FieldValue);
                    default:
						LogFactory.LogInstance.WriteError(string.Format("not support the field type {0},{1}, {2}.", value.FieldType, value.OtherValue, value.FieldValue));
						return null;
                }
				LogFactory.LogInstance.WriteError(string.Format("not support the field type {0},{1}, {2}.", value.FieldType, value.OtherValue, value.FieldValue));
				return null;
            }
        }

		/// <summary>
		/// Choice values are stored as plain strings; the protected constructor lets
		/// OutcomeChoiceParser reuse this behavior under its own FieldType.
		/// </summary>
		class ChoiceParser : StringParser
		{
			public ChoiceParser() : base(FieldType.Choice) { }
			protected ChoiceParser(FieldType fieldType) : base(fieldType) { }

		}

		class ComputedParser : StringParser
        {
			public ComputedParser() : base(FieldType.Computed) { }
        }
		class ContentTypeIdParser : StringParser
        {
			public ContentTypeIdParser() : base(FieldType.ContentTypeId) { }
        }
		class CounterParser : Int32Parser
        {
			public CounterParser() : base(FieldType.Counter) { }
        }
		class CrossProjectLinkParser : BooleanParser
        {
			public CrossProjectLinkParser() : base(FieldType.CrossProjectLink) { }
        }
		class CurrencyParser : DoubleParser
		{
			public CurrencyParser() : base(FieldType.Currency) { }
		}
		class ErrorParser : StringParser
		{
			public ErrorParser() : base(FieldType.Error) { }
		}
		class FileParser : StringParser
		{
			public FileParser() : base(FieldType.File) { }
		}

		/// <summary>
		/// Round-trips a FieldGeolocationValue as JSON. A value of another type becomes null
		/// through the as-cast, which Json.NET writes as the text "null" and reads back as null.
		/// </summary>
		class GeolocationParser : ValueParser
        {
			public GeolocationParser() : base(FieldType.Geolocation) { }
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                {
					return null;
                }
                return JsonConvert.DeserializeObject<FieldGeolocationValue>(value.FieldValue);
            }

            protected override string SerializeValue(object value, Field field)
            {
                return JsonConvert.SerializeObject(value as FieldGeolocationValue);
            }
        }
        class GridChoiceParser : StringParser
		{
			public GridChoiceParser() : base(FieldType.GridChoice) { }
            /// <summary>
            /// An array of answers is written as JSON, and an empty array gives null so the record
            /// is marked IsNull. Any other value is logged and stored by ToString, which
            /// DeserializeValueEx reads back only if that text is a JSON array of answers.
            /// </summary>
            protected override string SerializeValue(object value, Field field)
            {
                if (value is FieldRatingScaleQuestionAnswer[])
				{
					FieldRatingScaleQuestionAnswer[] answers = value as FieldRatingScaleQuestionAnswer[];
					if (answers.Length == 0)
                    {
						return null;
                    }
					return JsonConvert.SerializeObject(answers);
				}
				LogFactory.LogInstance.WriteError(string.Format("field type {0} can't serialize. {1}. {2}.", field.FieldTypeKind, field.TypeAsString, value));
				return value.ToString();
			}

            /// <summary>
            /// Parse failures are caught here rather than in DeserializeValue, so the log shows
            /// this field's type name and raw text; an empty array comes back as null.
            /// </summary>
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                {
					return null;
                }
                try
                {
					FieldRatingScaleQuestionAnswer[] answers = JsonConvert.DeserializeObject< FieldRatingScaleQuestionAnswer[]>(value.FieldValue);
					if (answers.Length == 0)
                    {
						return null;
                    }
					return answers;
				} catch (Exception)
                {
					LogFactory.LogInstance.WriteError(string.Format("field type {0} can't deserialize. {1}. {2}.", value.FieldType, value.FieldStringOfType, value.FieldValue));
					return null;
				}
            }
        }
		class GuidParser : StringParser
		{
			public GuidParser() : base(FieldType.Guid) { }

            /// <summary>
            /// Guid.ToString gives the hyphenated hex form, which the Guid(string) constructor
            /// below parses back.
            /// </summary>
            protected override string SerializeValue(object value, Field field)
            {
                return ((Guid)value).ToString();
            }

            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                {
					return null;
                }
				return new Guid(value.FieldValue);
            }
        }
		class IntegerParser : Int32Parser
		{
			public IntegerParser() : base(FieldType.Integer) { }
		}

		/// <summary>
		/// One dictionary entry in a JSON-friendly shape: the value as text plus the full name of
		/// its runtime type, e.g. "System.Int32", so DeserializeDic can rebuild the type. The
		/// parameterless constructor lets Json.NET create instances.
		/// </summary>
		class KeyValueString
        {
			public KeyValueString() { }
			public KeyValueString(string key, string value, Type type)
            {
				this.Key = key;
				this.Value = value;
				this.ValueType = (type == null) ? null : type.FullName;
            }
			public string Key { get; set; }
			public string Value { get; set; }
			public string ValueType { get; set; }
		}

		/// <summary>
		/// Handles fields whose values arrive as a Dictionary&lt;string, object&gt; or as a
		/// taxonomy value. OtherValue records which shape was stored: "Dic", "Collection", "Item"
		/// or "NoSupport".
		/// </summary>
		class InvalidParser : EmptyParser
		{
			public InvalidParser() : base(FieldType.Invalid) { }

			/// <summary>
			/// Each entry becomes a KeyValueString; an entry with a null value gets a null Value
			/// and a null ValueType.
			/// </summary>
			string SerializeDic(Dictionary<string, object> value)
            {
				List<KeyValueString> strings = new List<KeyValueString>(value.Count);
				foreach(KeyValuePair<string, object> keyValuePair in value)
                {
					strings.Add(new KeyValueString(keyValuePair.Key,
						keyValuePair.Value == null ? null : keyValuePair.Value.ToString(),
						keyValuePair.Value == null ? null : keyValuePair.Value.GetType()));
                }
				return JsonConvert.SerializeObject(strings);
			}

            /// <summary>
            /// Only dictionaries and single taxonomy values produce text. A
            /// TaxonomyFieldValueCollection or anything else gives null, so the record is marked
            /// IsNull and nothing is restored for it.
            /// </summary>
            protected override string SerializeValue(object value, Field field)
            {
				if (value is Dictionary<string, object>)
                {
					return SerializeDic((Dictionary<string, object>)value);
                }
				if (value is TaxonomyFieldValue)
				{
					return JsonConvert.SerializeObject(value);
				}
				return null;
            }

            /// <summary>
            /// Both dictionary branches give "Dic"; on restore, the taxonomy case is told apart by
            /// the stored FieldStringOfType instead.
            /// </summary>
            protected override string SerializeOtherValue(object value, Field field)
            {
                if (value == null)
                {
					return null;
                }
				if (field.TypeAsString == "TaxonomyFieldType" && value is Dictionary<string, object>)
                {
					return "Dic";
                }
				if (value is Dictionary<string, object>)
                {
					return "Dic";
                }
				if (value is TaxonomyFieldValueCollection)
                {
					return "Collection";
                }
				if (value is TaxonomyFieldValue)
				{
					return "Item";
				}
				LogFactory.LogInstance.WriteWarning(string.Format("Not support backup the field type {0},{1}.", this.FieldType, field.TypeAsString));
				return "NoSupport";
            }

			/// <summary>
			/// Only System.String and System.Int32 entries are rebuilt. The first entry of any
			/// other type makes the whole result null, and so does an entry whose value was null,
			/// because it has no ValueType. A duplicate key makes Dictionary.Add throw, which
			/// DeserializeValue catches.
			/// </summary>
			object DeserializeDic(string fieldValue)
            {
				List<KeyValueString> keyValues = JsonConvert.DeserializeObject<List<KeyValueString>>(fieldValue);
				Dictionary<string, object> val = new Dictionary<string, object>(keyValues.Count);
				foreach(KeyValueString keyValueString in keyValues)
                {
                    if (keyValueString.ValueType == typeof(string).FullName)
                    {
						val.Add(keyValueString.Key, keyValueString.Value);
					} else if (keyValueString.ValueType == typeof(int).FullName)
                    {
						val.Add(keyValueString.Key, Convert.ToInt32(keyValueString.Value));
					} else
                    {
						LogFactory.LogInstance.WriteWarning(string.Format("Not support value type {0}.", keyValueString.ValueType));
						return null;
					}
                }
				return val;
            }

			/// <summary>
			/// Expects the dictionary form to contain Label, TermGuid and WssId keys. A missing key
			/// throws, and a null dictionary from DeserializeDic throws on indexing;
			/// DeserializeValue catches both and returns null.
			/// </summary>
			object DeserializeTax(string fieldValue)
            {
				Dictionary<string, object> dictionary = (Dictionary<string, object>)DeserializeDic(fieldValue);

				TaxonomyFieldValue taxonomyFieldValue = new TaxonomyFieldValue();
                taxonomyFieldValue.Label = dictionary["Label"].ToString();
                taxonomyFieldValue.TermGuid = dictionary["TermGuid"].ToString();
				// Example: a WssId stored as Int32 5 is rebuilt as 5, its ToString "5" parses, and
				// the result's WssId becomes 5; a null or non-numeric WssId returns null.
				int id = 0;
                if (dictionary["WssId"] == null || 
					!int.TryParse(dictionary["WssId"].ToString(), out id))
                {
					LogFactory.LogInstance.WriteWarning(string.Format("parse {0} wssid error.", fieldValue));
					return null;
                }
                taxonomyFieldValue.WssId = id;
				return taxonomyFieldValue;
            }

            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                {
					return null;
                }
				// Order matters: the taxonomy check must come before the generic "Dic" test,
				// because both kinds share that tag.
				if (value.FieldStringOfType == "TaxonomyFieldType" && value.OtherValue == "Dic")
                {
					return DeserializeTax(value.FieldValue);
                }
                if (value.OtherValue == "Dic")
                {
					return DeserializeDic(value.FieldValue);
                }
				if (value.OtherValue == "Collection")
				{
					LogFactory.LogInstance.WriteWarning(string.Format("Not support restore the field type {0},{1},{2}.", this.FieldType, value.FieldValue, value.FieldStringOfType));
					return null;
				}
				if (value.OtherValue == "Item")
				{
					return JsonConvert.DeserializeObject<TaxonomyFieldValue>(value.FieldValue);
				}

				LogFactory.LogInstance.WriteWarning(string.Format("Not support restore the field type {0},{1},{2}.", this.FieldType, value.FieldValue, value.FieldStringOfType));
				return null;
            }
        }

		/// <summary>
		/// Lookup values are stored either as JSON of a FieldLookupValue (or an array of them for
		/// LookupMulti) or as raw text, with OtherValue saying which.
		/// </summary>
		class LookupParser : ValueParser
		{
			public LookupParser() : base(FieldType.Lookup) { }

            protected override string SerializeValue(object value, Field field)
            {
                // LookupMulti is decided by the field's type name, not by the value. The value is
                // then read as an array, and an empty array gives null, so the record is marked
                // IsNull.
                if (field.TypeAsString == "LookupMulti")
				{
					FieldLookupValue[] fieldLookupValues = value as FieldLookupValue[];
					if (fieldLookupValues.Length == 0)
                    {
						return null;
                    }
					return JsonConvert.SerializeObject(fieldLookupValues);
				} 
				FieldLookupValue fieldLookupValue = value as FieldLookupValue;
				if (fieldLookupValue != null)
				{
					return JsonConvert.SerializeObject(fieldLookupValue);
				}
				return value.ToString();
            }
            /// <summary>
            /// bool.ToString gives "True" or "False", which Convert.ToBoolean in DeserializeValueEx
            /// parses back; "string" marks plain text.
            /// </summary>
            protected override string SerializeOtherValue(object value, Field field)
            {
				if (value is FieldLookupValue || value is FieldLookupValue[])
                {
					return (true).ToString();
                }
				if (value is string)
                {
					return "string";
                }
				return (false).ToString();
            }

            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                {
					return null;
                }
                // The LookupMulti check uses the stored type name and runs before the OtherValue
                // tests, matching the order in SerializeValue.
                if (value.FieldStringOfType == "LookupMulti")
                {
					FieldLookupValue[] fieldLookupValues = JsonConvert.DeserializeObject<FieldLookupValue[]>(value.FieldValue);
					if (fieldLookupValues.Length == 0)
                    {
						return null;
                    }
					return fieldLookupValues;
				}
                if (value.OtherValue == "string")
                {
					return value.FieldValue;
                }
                // An OtherValue that is neither "string" nor a bool text makes Convert.ToBoolean
                // throw; DeserializeValue catches that and returns null. With "False" the raw text
                // is returned.
                if (Convert.ToBoolean(value.OtherValue) == true)
                {
					return JsonConvert.DeserializeObject<FieldLookupValue>(value.FieldValue);
                }
				return value.FieldValue;
            }
        }

		class MaxItemsParser : EmptyParser
        {
			public MaxItemsParser() : base(FieldType.MaxItems) { }
        }
		class ModStatParser : Int32Parser
        {
			public ModStatParser() : base(FieldType.ModStat) { }
        }
		/// <summary>
		/// Choices are stored as a JSON string array; a null or empty array gives null, so the
		/// record is marked IsNull.
		/// </summary>
		class MultiChoiceParser : StringParser
		{
			public MultiChoiceParser() : base(FieldType.MultiChoice) { }

            protected override string SerializeValue(object value, Field field)
            {
				string[] strings = value as string[];
                if (strings == null || strings.Length == 0)
                {
					return null;
                }
				return JsonConvert.SerializeObject(strings);
            }

            /// <summary>
            /// No IsNull check is needed here, because DeserializeValue returns before calling this
            /// method when IsNull is set.
            /// </summary>
            protected override object DeserializeValueEx(ValuesOfField value)
            {

				string[] choices = JsonConvert.DeserializeObject<string[]>(value.FieldValue);
				if (choices.Length == 0)
				{
					return null;
				}
				return choices;
			}
		}
		class NoteParser : StringParser
		{
			public NoteParser() : base(FieldType.Note) { }
		}
		class NumberParser : DoubleParser
		{
			public NumberParser() : base(FieldType.Number) { }
		}
		class OutcomeChoiceParser : ChoiceParser
        {
			public OutcomeChoiceParser() : base(FieldType.OutcomeChoice) { }
        }
		class PageSeparatorParser : EmptyParser
        {
			public PageSeparatorParser() : base(FieldType.PageSeparator) { }
        }
		class RecurrenceParser : BooleanParser
        {
			public RecurrenceParser() : base(FieldType.Recurrence) { }
        }
		class TextParser : StringParser
		{
			public TextParser() : base(FieldType.Text) { }
		}
		class ThreadIndexParser : StringParser
        {
			public ThreadIndexParser() : base(FieldType.ThreadIndex) { }
        }
		class ThreadingParser : StringParser
        {
			public ThreadingParser() : base(FieldType.Threading) { }
        }
		class URLParser : StringParser
        {
			public URLParser() : base(FieldType.URL) { }

            /// <summary>
            /// Same JSON pattern as GeolocationParser, applied to FieldUrlValue.
            /// </summary>
            protected override string SerializeValue(object value, Field field)
            {
                return JsonConvert.SerializeObject(value as FieldUrlValue);
            }

            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                {
					return null;
                }
				return JsonConvert.DeserializeObject<FieldUrlValue>(value.FieldValue);
            }
        }
		/// <summary>
		/// Same layout as LookupParser, but for user values: JSON of a FieldUserValue (or an array
		/// for UserMulti), or raw text tagged "string".
		/// </summary>
		public class UserParser : StringParser
        {
			public UserParser() : base(FieldType.User) { }

			/// <summary>
			/// Returns the single user's lookup id, or 0 when the value is null, multi-user,
			/// unparsable text, or tagged "False". Example: OtherValue "string" with FieldValue
			/// "12" returns 12; OtherValue "True" with stored JSON of a FieldUserValue returns its
			/// LookupId.
			/// </summary>
			public int GetFieldUserValue(ValuesOfField value)
            {
                if (value.IsNull)
                {
					return 0;
                }
				int id = 0;
                if (value.FieldStringOfType == "UserMulti")
                {
					LogFactory.LogInstance.WriteWarning(string.Format("not support get field multi user value {0}, {1}, {2}.", value.FieldType, value.FieldStringOfType, value.GetType().FullName));
					return 0;
				}
                if (value.OtherValue == "string")
                {
                    if (int.TryParse(value.FieldValue, out id))
                    {
						return id;
                    }
					LogFactory.LogInstance.WriteWarning(string.Format("not support get field user string value {0}, {1}, {2}.", value.FieldType, value.FieldStringOfType, value.GetType().FullName));
					return 0;
				}
                if (Convert.ToBoolean(value.OtherValue) == true)
                {
					return JsonConvert.DeserializeObject<FieldUserValue>(value.FieldValue).LookupId;
				}
				LogFactory.LogInstance.WriteWarning(string.Format("not support get field user value {0}, {1}, {2}.", value.FieldType, value.FieldStringOfType, value.GetType().FullName));
				return 0;
			}

		
            /// <summary>
            /// Any other type is logged and stored through ToString; SerializeOtherValue then tags
            /// it "False", so DeserializeValueEx hands back the raw text.
            /// </summary>
            protected override string SerializeValue(object value, Field field)
            {
				if (field.TypeAsString == "UserMulti")
                {
					FieldUserValue[] fieldUserValues = value as FieldUserValue[];
					if (fieldUserValues.Length == 0)
                    {
						return null;
                    }
					return JsonConvert.SerializeObject(fieldUserValues);
				}
				if (value is FieldUserValue)
                {
					return JsonConvert.SerializeObject(value as FieldUserValue);
                }
				if (value is string)
				{
					return value.ToString();
				}
				LogFactory.LogInstance.WriteWarning(string.Format("not support field {0}, {1}, {2}.", field.FieldTypeKind, field.TypeAsString, value.GetType().FullName));
				return value.ToString();
			}
            protected override string SerializeOtherValue(object value, Field field)
            {
                if (value is FieldUserValue || value is FieldUserValue[])
                {
					return (true).ToString();
                }
                if (value is string)
                {
					return "string";
                }
				return (false).ToString();
            }

            /// <summary>
            /// Mirrors SerializeValue and SerializeOtherValue: the UserMulti check on the stored
            /// type name comes first, then the "string" tag, then the bool tag.
            /// </summary>
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                {
					return null;
                }
                if (value.FieldStringOfType == "UserMulti")
                {
					FieldUserValue[] fieldUserValues = JsonConvert.DeserializeObject<FieldUserValue[]>(value.FieldValue);
					if (fieldUserValues.Length == 0)
                    {
						return null;
                    }
					return fieldUserValues;
                }
                if (value.OtherValue == "string")
                {
					return value.FieldValue;
                }
                if (Convert.ToBoolean(value.OtherValue) == true) 
                {
					return JsonConvert.DeserializeObject<FieldUserValue>(value.FieldValue);
                }
				LogFactory.LogInstance.WriteWarning(string.Format("not support restore field {0}, {1}, {2}.", value.FieldType, value.FieldStringOfType, value.GetType().FullName));

				return value.FieldValue;
            }
        }
		class WorkflowEventTypeParser : StringParser
        {
			public WorkflowEventTypeParser() : base(FieldType.WorkflowEventType) { }
        }
		class WorkflowStatusParser : Int32Parser
        {
			public WorkflowStatusParser() : base(FieldType.WorkflowStatus) { }
        }

		/// <summary>
		/// Called only from DeserializeValue, after the IsNull check and inside its try/catch, so
		/// overrides may let exceptions escape.
		/// </summary>
		protected abstract object DeserializeValueEx(ValuesOfField value);

		/// <summary>
		/// Built once, on first use, under double-checked locking. Each FieldType gets one shared
		/// instance, so parsers must hold no per-call state. FieldType.Unknown has no entry.
		/// </summary>
		private static Dictionary<FieldType, ValueParser> ValueParserDic
        {
            get
            {
                if (_valueParsersDic == null)
                {
                    lock (lockObj)
                    {
                        if (_valueParsersDic == null)
                        {
							_valueParsersDic =
							   new Dictionary<FieldType, ValueParser>
						   {
							{ FieldType.AllDayEvent, new AllDayEventParser() },
							{ FieldType.Attachments, new AttachmentsParser() },
							{ FieldType.Boolean, new BooleanParser() },
							{ FieldType.Calculated, new CalculatedParser() },
							{ FieldType.Choice, new ChoiceParser() },
							{ FieldType.Computed, new ComputedParser() },
							{ FieldType.ContentTypeId, new ContentTypeIdParser() },
							{ FieldType.Counter, new CounterParser() },
							{ FieldType.CrossProjectLink, new CrossProjectLinkParser() },
							{ FieldType.Currency, new CurrencyParser() },
							{ FieldType.DateTime, new DateTimeParser() },
							{ FieldType.Error, new ErrorParser() },
							{ FieldType.File, new FileParser() },
							{ FieldType.Geolocation, new GeolocationParser() },
							{ FieldType.GridChoice, new GridChoiceParser() },
							{ FieldType.Guid, new GuidParser() },
							{ FieldType.Integer, new IntegerParser() },
							{ FieldType.Invalid, new InvalidParser() },
							{ FieldType.Lookup, new LookupParser() },
							{ FieldType.MaxItems, new MaxItemsParser() },
							{ FieldType.ModStat, new ModStatParser() },
							{ FieldType.MultiChoice, new MultiChoiceParser() },
							{ FieldType.Note, new NoteParser() },
							{ FieldType.Number, new NumberParser() },
							{ FieldType.OutcomeChoice, new OutcomeChoiceParser() },
							{ FieldType.PageSeparator, new PageSeparatorParser() },
							{ FieldType.Recurrence, new RecurrenceParser() },
							{ FieldType.Text, new TextParser() },
							{ FieldType.ThreadIndex, new ThreadIndexParser() },
							{ FieldType.Threading, new ThreadingParser() },
							{ FieldType.URL, new URLParser() },
							{ FieldType.User, new UserParser() },
							{ FieldType.WorkflowEventType, new WorkflowEventTypeParser() },
							{ FieldType.WorkflowStatus, new WorkflowStatusParser() }
						   };
						}
					}
				}
				return _valueParsersDic;
            }
        }
		static Dictionary<FieldType, ValueParser> _valueParsersDic = null;
		static readonly object lockObj = new object();

		/// <summary>
		/// Maps each FieldType name to its value, e.g. "DateTime" to FieldType.DateTime;
		/// CalculatedParser uses it to read back its OtherValue tag. It uses the default
		/// case-sensitive comparer and is built with the same lazy, locked pattern.
		/// </summary>
		private static Dictionary<string, FieldType> _typeToStrDic = null;
		private static object _typeToStrObj = new object();
		public static Dictionary<string, FieldType> TypeToStrDic
        {
            get
            {
                if (_typeToStrDic == null)
				{
					lock(_typeToStrObj)
                    {
						if (_typeToStrDic == null)
                        {
							Dictionary<string, FieldType> typetostr = new Dictionary<string, FieldType>();
							Type enumType = typeof(FieldType);
                            foreach (var fieldType in Enum.GetValues(enumType))
                            {
								typetostr.Add(Enum.GetName(enumType, fieldType), (FieldType)fieldType) ;
                            }
							_typeToStrDic = typetostr;
                        }
                    }
				}
				return _typeToStrDic;
            }
        }

		/// <summary>
		/// A FieldType missing from the table makes the indexer throw KeyNotFoundException to the
		/// caller; nothing here catches it.
		/// </summary>
		public static ValueParser GetInstance(FieldType fieldType)
		{
			return ValueParserDic[fieldType];
		}

		/// <summary>
		/// Keys of the first dictionary are the names under which values were stored in valuesInDb,
		/// and its values are the field names written on the item. A field with no stored record is
		/// logged and skipped, and a null result leaves the item's current value untouched.
		/// </summary>
		public static void SetItemValue(ListItem item, Dictionary<string, string> needRestoreFieldInternalNamesSessionToLive, Dictionary<string, ValuesOfField> valuesInDb)
		{
			foreach (KeyValuePair<string, string> entry in needRestoreFieldInternalNamesSessionToLive)
			{
				ValuesOfField valuesOfField;
				if (!valuesInDb.TryGetValue(entry.Key, out valuesOfField))
				{
					LogFactory.LogInstance.WriteWarning(string.Format("can't restore the item's field {0} value. Because can't find the field value in db.", entry.Key));
					continue;
				}
				object obj = GetInstance(valuesOfField.FieldType).DeserializeValue(valuesOfField);
				if (obj != null)
				{
					item[entry.Value] = obj;
				}
			}
			// ContentTypeId is set after the loop from the stored values, whether or not it was
			// among the fields to restore.
			item["ContentTypeId"] = ValuesOfField.GetStringValue("ContentTypeId", valuesInDb);
		}

		protected ValueParser(FieldType fieldType)
		{
			this.FieldType = fieldType;
		}

		public FieldType FieldType { get; private set; }

		/// <summary>
		/// Produces the stored record for one field value, or null if anything throws. IsNull is
		/// set when the value is null or when the override returns null, which is how parsers mark
		/// a value as not stored. Example: a DateTimeParser given a DateTime yields its ticks text
		/// as FieldValue and an empty OtherValue.
		/// </summary>
		public ValuesOfField SerializeValue(string key, object value, Field field)
		{
			try
			{
				// SerializeOtherValue still runs when the value is null, so overrides must accept
				// null.
				string fieldValue = value == null ? null : SerializeValue(value, field);
				return new ValuesOfField(this.FieldType, key)
				{
					FieldStringOfType = field.TypeAsString,
					FieldValue = fieldValue,
					OtherValue = SerializeOtherValue(value, field),
					IsNull = value == null || fieldValue == null
				};
			} 
			catch (Exception)
            {
				LogFactory.LogInstance.WriteError(string.Format("Serialize field {0}, {1}, {2} value {3} failed.", key, field.FieldTypeKind, field.TypeAsString, value));
				return null;
			}
		}

		/// <summary>
		/// Returns null for records marked IsNull and for any exception from the parser, logging
		/// the latter; callers such as SetItemValue treat null as nothing to restore.
		/// </summary>
		public object DeserializeValue(ValuesOfField value)
        {
			if (value.IsNull)
            {
				return null;
            }
			try
            {
				return DeserializeValueEx(value);
			} catch (Exception)
            {
				LogFactory.LogInstance.WriteError(string.Format("Deserialize field {0} failed.", value.ToString()));
				return null;
            }
        }

		/// <summary>
		/// Default for the scalar parsers: the value's ToString.
		/// </summary>
		protected virtual string SerializeValue(object value, Field field)
		{
            if (value == null)
            {
				return null;
            }
			return value.ToString();
		}

		/// <summary>
		/// Default tag for parsers that need no extra type information.
		/// </summary>
		protected virtual string SerializeOtherValue(object value, Field field)
		{
			return string.Empty;
		}

		/// <summary>
		/// Returns the stored text without any parsing; no parser here overrides it.
		/// </summary>
		public virtual string GetStringValue(ValuesOfField value)
        {
			return value.FieldValue;
        }
	}
}
