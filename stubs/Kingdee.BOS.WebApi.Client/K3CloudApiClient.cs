// Stand-in for the ERP web API client library (Kingdee.BOS.WebApi.Client, K3CloudApiClient):
// instead of calling the ERP server it answers from a JSON data file whose path is in the
// environment variable K3CLOUD_DATA. The file is one JSON object: FormId -> array of flat rows,
// each row an object keyed by field key ("FBILLNO", "FMaterialId.FNumber", "FPOOrderEntry_FEntryID", ...).
// Form ids and field keys are matched without regard to case. The file is read again on every call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.WebApi.Client
{
    public class K3CloudApiClient
    {
        private static readonly object FileLock = new object();

        /// <summary>
        /// The server address is not used: every answer comes from the data file.
        /// </summary>
        public K3CloudApiClient(string serverUrl)
        {
        }

        /// <summary>
        /// Every login succeeds (LoginResultType 1).
        /// </summary>
        public string ValidateLogin(string acctId, string user, string pwd, int lcid)
        {
            // The pwd and acctId are not checked and no server is contacted; the library's client
            // sends these credentials to the server, whose answer can refuse the login with a
            // LoginResultType other than 1.
            JObject result = new JObject
            {
                ["Message"] = null,
                ["LoginResultType"] = 1,
                ["Context"] = new JObject { ["UserName"] = user, ["DBid"] = acctId, ["LogLocale"] = lcid }
            };
            return result.ToString(Formatting.None);
        }

        /// <summary>
        /// Reads FormId, FieldKeys, FilterString, OrderString, TopRowCount, StartRow and Limit and
        /// returns the selected fields of the matching rows. A field key the form's rows do not have,
        /// or a filter that cannot be read, gives the one-cell error row; a form with no rows gives no rows.
        /// </summary>
        public List<List<object>> ExecuteBillQuery(string json)
        {
            JObject param = JObject.Parse(json);
            string formId = (string)param["FormId"] ?? "";
            string fieldKeys = (string)param["FieldKeys"] ?? "";
            string filterString = (string)param["FilterString"] ?? "";
            string orderString = (string)param["OrderString"] ?? "";
            int topRowCount = param["TopRowCount"] == null ? 0 : param["TopRowCount"].Value<int>();
            int startRow = param["StartRow"] == null ? 0 : param["StartRow"].Value<int>();
            int limit = param["Limit"] == null ? 0 : param["Limit"].Value<int>();

            List<JObject> rows;
            lock (FileLock)
            {
                JObject data = LoadData();
                JArray form = FindForm(data, formId);
                rows = form == null ? new List<JObject>() : form.OfType<JObject>().ToList();
            }

            var knownKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JObject row in rows)
            {
                foreach (JProperty p in row.Properties()) knownKeys.Add(p.Name);
            }

            List<string> fields = fieldKeys.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
            if (fields.Count == 0)
                return ErrorRow("FieldKeys is empty.");

            List<Condition> conditions;
            List<OrderItem> order;
            try
            {
                // Only the small grammar of ParseFilter is accepted here. The library's client
                // passes FilterString to the server, which reads it as an SQL-style condition. So
                // a filter using OR, <, >, LIKE or IN, which the server would take, gives the
                // one-cell error row in this stub.
                conditions = ParseFilter(filterString);
                order = ParseOrder(orderString);
            }
            catch (FormatException ex)
            {
                return ErrorRow(ex.Message);
            }

            // A form without rows in the file has no known keys: it answers with no rows, as an ERP
            // form without bills does, instead of refusing every field key.
            IEnumerable<string> usedKeys = fields
                .Concat(conditions.Select(c => c.Key))
                .Concat(order.Select(o => o.Key));
            foreach (string key in usedKeys)
            {
                if (rows.Count > 0 && !knownKeys.Contains(key))
                    return ErrorRow("Field key '" + key + "' does not exist on form '" + formId + "'.");
            }

            IEnumerable<JObject> selected = rows.Where(r => conditions.All(c => c.Matches(r)));
            if (order.Count > 0)
            {
                IOrderedEnumerable<JObject> ordered = null;
                foreach (OrderItem item in order)
                {
                    string key = item.Key;
                    if (ordered == null)
                        ordered = item.Descending
                            ? selected.OrderByDescending(r => GetField(r, key), CellComparer.Instance)
                            : selected.OrderBy(r => GetField(r, key), CellComparer.Instance);
                    else
                        ordered = item.Descending
                            ? ordered.ThenByDescending(r => GetField(r, key), CellComparer.Instance)
                            : ordered.ThenBy(r => GetField(r, key), CellComparer.Instance);
                }
                selected = ordered;
            }
            if (topRowCount > 0) selected = selected.Take(topRowCount);
            if (startRow > 0) selected = selected.Skip(startRow);
            if (limit > 0) selected = selected.Take(limit);

            var result = new List<List<object>>();
            foreach (JObject row in selected)
            {
                result.Add(fields.Select(f => CellValue(GetField(row, f))).ToList());
            }
            return result;
        }

        /// <summary>
        /// Updates the rows of formId whose FID equals the Model's FID: scalar fields on all those
        /// rows, entry arrays on the rows whose entry id equals the entry's FEntryID. A field given
        /// as an object such as {"FNUMBER":"X"} is stored under "FIELD.FNUMBER".
        /// </summary>
        public string Save(string formId, string json)
        {
            JObject request = JObject.Parse(json);
            JObject model = request["Model"] as JObject;
            if (model == null)
                return SaveError(null, "", "Model is missing.");
            JToken fid = GetField(model, "FID");
            if (fid == null || fid.Type == JTokenType.Null)
                return SaveError(null, "FID", "Model has no FID.");

            lock (FileLock)
            {
                JObject data = LoadData();
                JArray form = FindForm(data, formId);
                List<JObject> billRows = form == null
                    ? new List<JObject>()
                    : form.OfType<JObject>().Where(r => CellEquals(GetField(r, "FID"), fid)).ToList();
                // A Model whose FID matches no stored row, FID 0 included, fails here. The
                // library's Save sends the Model to the server, where FID 0 creates a new bill
                // rather than failing.
                if (billRows.Count == 0)
                    return SaveError(fid, "FID", "No bill with FID " + fid + " on form '" + formId + "'.");

                // Collect every change first so that a failing entry leaves the file unchanged.
                var changes = new List<Tuple<JObject, string, JToken>>();
                foreach (JProperty prop in model.Properties())
                {
                    if (prop.Name.Equals("FID", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (prop.Value is JArray entries)
                    {
                        string error = CollectEntryChanges(billRows, prop.Name, entries, changes);
                        if (error != null)
                            return SaveError(fid, prop.Name, error);
                    }
                    else
                    {
                        foreach (JObject row in billRows)
                            CollectFieldChanges(row, prop, changes);
                    }
                }

                foreach (var change in changes)
                {
                    JObject row = change.Item1;
                    JProperty existing = FindProperty(row, change.Item2);
                    if (existing != null)
                        existing.Value = change.Item3.DeepClone();
                    else
                        row[change.Item2] = change.Item3.DeepClone();
                }
                SaveData(data);

                JToken number = GetField(billRows[0], "FBILLNO");
                JObject result = new JObject
                {
                    ["Result"] = new JObject
                    {
                        ["ResponseStatus"] = new JObject
                        {
                            ["IsSuccess"] = true,
                            ["Errors"] = new JArray(),
                            ["SuccessEntitys"] = new JArray
                            {
                                new JObject { ["Id"] = fid, ["Number"] = number ?? "", ["DIndex"] = 0 }
                            },
                            ["SuccessMessages"] = new JArray(),
                            ["MsgCode"] = 0
                        },
                        ["Id"] = fid,
                        ["Number"] = number ?? "",
                        ["NeedReturnData"] = new JArray()
                    }
                };
                return result.ToString(Formatting.None);
            }
        }

        private static string CollectEntryChanges(List<JObject> billRows, string entryName, JArray entries,
            List<Tuple<JObject, string, JToken>> changes)
        {
            string entryKey = entryName + "_FEntryID";
            bool hasNamedKey = billRows.Any(r => FindProperty(r, entryKey) != null);
            foreach (JObject entry in entries.OfType<JObject>())
            {
                JToken entryId = GetField(entry, "FEntryID");
                // An entry without FEntryID fails the whole save here. On the server, such an
                // entry is added to the bill as a new entry row.
                if (entryId == null)
                    return "Entry of " + entryName + " has no FEntryID.";
                List<JObject> entryRows = billRows.Where(r => hasNamedKey
                        ? CellEquals(GetField(r, entryKey), entryId)
                        : r.Properties().Any(p => p.Name.EndsWith("FEntryID", StringComparison.OrdinalIgnoreCase)
                                                  && CellEquals(p.Value, entryId)))
                    .ToList();
                if (entryRows.Count == 0)
                    return "No row of " + entryName + " with FEntryID " + entryId + ".";
                foreach (JProperty prop in entry.Properties())
                {
                    if (prop.Name.Equals("FEntryID", StringComparison.OrdinalIgnoreCase) || prop.Value is JArray)
                        continue;
                    foreach (JObject row in entryRows)
                        CollectFieldChanges(row, prop, changes);
                }
            }
            return null;
        }

        private static void CollectFieldChanges(JObject row, JProperty prop, List<Tuple<JObject, string, JToken>> changes)
        {
            if (prop.Value is JObject reference)
            {
                foreach (JProperty sub in reference.Properties())
                    changes.Add(Tuple.Create(row, prop.Name + "." + sub.Name, sub.Value));
            }
            else
            {
                changes.Add(Tuple.Create(row, prop.Name, prop.Value));
            }
        }

        private static string SaveError(JToken fid, string fieldName, string message)
        {
            JObject result = new JObject
            {
                ["Result"] = new JObject
                {
                    ["ResponseStatus"] = new JObject
                    {
                        ["ErrorCode"] = 500,
                        ["IsSuccess"] = false,
                        ["Errors"] = new JArray
                        {
                            new JObject { ["FieldName"] = fieldName, ["Message"] = message, ["DIndex"] = 0 }
                        },
                        ["SuccessEntitys"] = new JArray(),
                        ["SuccessMessages"] = new JArray(),
                        ["MsgCode"] = 0
                    },
                    ["Id"] = fid ?? "",
                    ["NeedReturnData"] = new JArray()
                }
            };
            return result.ToString(Formatting.None);
        }

        private static List<List<object>> ErrorRow(string message)
        {
            JObject error = new JObject
            {
                ["Result"] = new JObject
                {
                    ["ResponseStatus"] = new JObject
                    {
                        ["ErrorCode"] = 500,
                        ["IsSuccess"] = false,
                        ["Errors"] = new JArray { new JObject { ["FieldName"] = null, ["Message"] = message, ["DIndex"] = 0 } },
                        ["SuccessEntitys"] = new JArray(),
                        ["SuccessMessages"] = new JArray(),
                        ["MsgCode"] = 9
                    }
                }
            };
            return new List<List<object>> { new List<object> { error.ToString(Formatting.None) } };
        }

        private static string DataPath()
        {
            string path = Environment.GetEnvironmentVariable("K3CLOUD_DATA");
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("The environment variable K3CLOUD_DATA (ERP data file) is not set.");
            return path;
        }

        private static JObject LoadData()
        {
            string text = File.ReadAllText(DataPath(), Encoding.UTF8);
            using (var reader = new JsonTextReader(new StringReader(text)))
            {
                // Dates stay the strings written in the file; decimals keep their digits.
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Decimal;
                return JObject.Load(reader);
            }
        }

        private static void SaveData(JObject data)
        {
            File.WriteAllText(DataPath(), data.ToString(Formatting.Indented), new UTF8Encoding(false));
        }

        private static JArray FindForm(JObject data, string formId)
        {
            JProperty prop = FindProperty(data, formId);
            return prop?.Value as JArray;
        }

        private static JProperty FindProperty(JObject obj, string name)
        {
            return obj.Property(name) ?? obj.Properties().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        private static JToken GetField(JObject row, string key)
        {
            return FindProperty(row, key)?.Value;
        }

        private static object CellValue(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                return null;
            if (token is JValue value)
                return value.Value;
            return token.ToString(Formatting.None);
        }

        private static bool IsNumber(JToken token)
        {
            return token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float);
        }

        private static string CellText(JToken token)
        {
            if (token is JValue value && value.Value != null)
                return Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            return token?.ToString(Formatting.None) ?? "";
        }

        /// <summary>
        /// Equality of two cells: as numbers when both read as numbers, otherwise as text without regard to case.
        /// </summary>
        private static bool CellEquals(JToken a, JToken b)
        {
            if (a == null || b == null || a.Type == JTokenType.Null || b.Type == JTokenType.Null)
                return false;
            string ta = CellText(a), tb = CellText(b);
            decimal da, db;
            if (decimal.TryParse(ta, NumberStyles.Float, CultureInfo.InvariantCulture, out da)
                && decimal.TryParse(tb, NumberStyles.Float, CultureInfo.InvariantCulture, out db))
                return da == db;
            return string.Equals(ta, tb, StringComparison.OrdinalIgnoreCase);
        }

        private class CellComparer : IComparer<JToken>
        {
            public static readonly CellComparer Instance = new CellComparer();

            public int Compare(JToken x, JToken y)
            {
                bool xNull = x == null || x.Type == JTokenType.Null;
                bool yNull = y == null || y.Type == JTokenType.Null;
                if (xNull || yNull)
                    return xNull == yNull ? 0 : (xNull ? -1 : 1);
                if (IsNumber(x) && IsNumber(y))
                    return x.Value<decimal>().CompareTo(y.Value<decimal>());
                return string.Compare(CellText(x), CellText(y), StringComparison.OrdinalIgnoreCase);
            }
        }

        private class Condition
        {
            public string Key;
            public bool IsNull;
            public JToken Value;

            public bool Matches(JObject row)
            {
                JToken cell = GetField(row, Key);
                if (IsNull)
                    return cell == null || cell.Type == JTokenType.Null;
                return CellEquals(cell, Value);
            }
        }

        private class OrderItem
        {
            public string Key;
            public bool Descending;
        }

        /// <summary>
        /// FilterString: conditions "key = 'text'", "key = number" or "key is null" joined by AND.
        /// </summary>
        private static List<Condition> ParseFilter(string filter)
        {
            List<string> tokens = Tokenize(filter);
            var conditions = new List<Condition>();
            int i = 0;
            while (i < tokens.Count)
            {
                if (conditions.Count > 0)
                {
                    if (!tokens[i].Equals("AND", StringComparison.OrdinalIgnoreCase))
                        throw new FormatException("FilterString cannot be read near '" + tokens[i] + "': " + filter);
                    i++;
                }
                if (i + 2 >= tokens.Count)
                    throw new FormatException("FilterString ends early: " + filter);
                string key = tokens[i];
                if (!IsIdentifier(key))
                    throw new FormatException("FilterString cannot be read near '" + key + "': " + filter);
                string op = tokens[i + 1];
                string operand = tokens[i + 2];
                if (op == "=")
                {
                    JToken value;
                    if (operand.StartsWith("'"))
                        value = new JValue(operand.Substring(1, operand.Length - 2).Replace("''", "'"));
                    else if (decimal.TryParse(operand, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number))
                        value = new JValue(number);
                    else
                        throw new FormatException("FilterString cannot be read near '" + operand + "': " + filter);
                    conditions.Add(new Condition { Key = key, Value = value });
                }
                else if (op.Equals("IS", StringComparison.OrdinalIgnoreCase) && operand.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                {
                    conditions.Add(new Condition { Key = key, IsNull = true });
                }
                else
                {
                    throw new FormatException("FilterString cannot be read near '" + op + "': " + filter);
                }
                i += 3;
            }
            return conditions;
        }

        /// <summary>
        /// OrderString: "key [asc|desc]" separated by commas.
        /// </summary>
        private static List<OrderItem> ParseOrder(string orderString)
        {
            var items = new List<OrderItem>();
            foreach (string part in orderString.Split(','))
            {
                string[] words = part.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                bool descending = false;
                if (words.Length == 2 && words[1].Equals("DESC", StringComparison.OrdinalIgnoreCase))
                    descending = true;
                else if (words.Length != 1 && !(words.Length == 2 && words[1].Equals("ASC", StringComparison.OrdinalIgnoreCase)))
                    throw new FormatException("OrderString cannot be read: " + orderString);
                if (!IsIdentifier(words[0]))
                    throw new FormatException("OrderString cannot be read: " + orderString);
                items.Add(new OrderItem { Key = words[0], Descending = descending });
            }
            return items;
        }

        private static bool IsIdentifier(string token)
        {
            return token.Length > 0 && token.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.')
                && !char.IsDigit(token[0]);
        }

        /// <summary>
        /// Splits a filter into identifiers/words, numbers, '=' and quoted strings ('' inside a string is one quote).
        /// </summary>
        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            int i = 0;
            while (i < text.Length)
            {
                char ch = text[i];
                if (char.IsWhiteSpace(ch))
                {
                    i++;
                }
                else if (ch == '=')
                {
                    tokens.Add("=");
                    i++;
                }
                else if (ch == '\'')
                {
                    var sb = new StringBuilder("'");
                    i++;
                    bool closed = false;
                    while (i < text.Length)
                    {
                        if (text[i] == '\'')
                        {
                            if (i + 1 < text.Length && text[i + 1] == '\'')
                            {
                                sb.Append("''");
                                i += 2;
                                continue;
                            }
                            closed = true;
                            i++;
                            break;
                        }
                        sb.Append(text[i]);
                        i++;
                    }
                    if (!closed)
                        throw new FormatException("FilterString has an unclosed quote: " + text);
                    tokens.Add(sb.Append('\'').ToString());
                }
                else if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '.' || ch == '-')
                {
                    int start = i;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '.' || text[i] == '-'))
                        i++;
                    tokens.Add(text.Substring(start, i - start));
                }
                else
                {
                    throw new FormatException("FilterString cannot be read near '" + text.Substring(i) + "': " + text);
                }
            }
            return tokens;
        }
    }
}
