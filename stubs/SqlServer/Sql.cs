// Stand-in for SQL Server: no SQL Server can be had here, so the T-SQL that the service sends is
// split into statements, rewritten where SQLite lacks it, and run on SQLite (Mono.Data.Sqlite).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer
{
    class Result
    {
        public string[] Names, Types;
        public List<object[]> Rows;
        public long Count;
        public bool IsSelect;
    }

    static class Sql
    {
        // Runs each statement of the text and adds its result; throws on the first SQLite error.
        public static void Run(SqliteConnection db, string sql, List<KeyValuePair<string, object>> parameters, List<Result> results)
        {
            foreach (string statement in Split(sql))
            {
                string first = Regex.Match(statement, @"^\w+").Value.ToLowerInvariant();
                // SET and USE statements are skipped here, so options and database switches have
                // no effect, unlike SQL Server, which applies them.
                if (first == "set" || first == "use")
                    continue;
                using (SqliteCommand cmd = db.CreateCommand())
                {
                    cmd.CommandText = Rewrite(statement);
                    foreach (KeyValuePair<string, object> p in parameters)
                        cmd.Parameters.AddWithValue(p.Key, p.Value);
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        Result result = new Result { IsSelect = first == "select" };
                        if (r.FieldCount > 0)
                        {
                            result.Names = new string[r.FieldCount];
                            result.Types = new string[r.FieldCount];
                            for (int i = 0; i < r.FieldCount; i++)
                            {
                                result.Names[i] = r.GetName(i);
                                result.Types[i] = r.GetDataTypeName(i) ?? "";
                            }
                            result.Rows = new List<object[]>();
                            while (r.Read())
                            {
                                object[] row = new object[r.FieldCount];
                                for (int i = 0; i < row.Length; i++)
                                    row[i] = Value(r, i);
                                result.Rows.Add(row);
                            }
                            result.Count = result.Rows.Count;
                        }
                        else
                            result.Count = first == "insert" || first == "update" || first == "delete" ? r.RecordsAffected : -1;
                        results.Add(result);
                    }
                }
            }
        }

        // Splits on ';' and before a statement keyword at the top level, so that
        // "update ... update ..." runs as two statements. Drops comments and the N of N'...'.
        static List<string> Split(string sql)
        {
            List<string> list = new List<string>();
            StringBuilder current = new StringBuilder();
            int depth = 0;
            string first = null, previous = null;
            Action flush = () =>
            {
                string s = current.ToString().Trim();
                if (s.Length > 0)
                    list.Add(s);
                current.Clear();
                first = previous = null;
            };
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i + 1 < sql.Length && sql[i + 1] != '\n')
                        i++;
                    current.Append(' ');
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int end = sql.IndexOf("*/", i + 2);
                    i = end < 0 ? sql.Length : end + 1;
                    current.Append(' ');
                }
                else if (c == '\'' || c == '"' || c == '[')
                {
                    char close = c == '[' ? ']' : c;
                    int j = i + 1;
                    while (j < sql.Length)
                    {
                        if (sql[j] == close)
                        {
                            if (j + 1 < sql.Length && sql[j + 1] == close)
                                j++;
                            else
                                break;
                        }
                        j++;
                    }
                    current.Append(sql, i, Math.Min(j + 1, sql.Length) - i);
                    i = j;
                }
                else if ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\'' && (i == 0 || !IsWordChar(sql[i - 1])))
                    continue;
                else if ((char.IsLetter(c) || c == '_') && (i == 0 || !IsWordChar(sql[i - 1])))
                {
                    int j = i;
                    while (j < sql.Length && IsWordChar(sql[j]))
                        j++;
                    string word = sql.Substring(i, j - i).ToLowerInvariant();
                    if (depth == 0 && first != null && previous != "on"
                        && (word == "insert" || word == "update" || word == "delete" || word == "create" || word == "drop"
                            || (word == "select" && first != "insert" && previous != "as" && previous != "union" && previous != "all" && previous != "except" && previous != "intersect")))
                        flush();
                    if (depth == 0)
                    {
                        first = first ?? word;
                        previous = word;
                    }
                    current.Append(sql, i, j - i);
                    i = j - 1;
                }
                else if (c == ';' && depth == 0)
                    flush();
                else
                {
                    if (c == '(')
                        depth++;
                    else if (c == ')')
                        depth--;
                    current.Append(c);
                }
            }
            flush();
            return list;
        }

        static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$' || c == '.';
        }

        // T-SQL that SQLite lacks: OUTPUT INSERTED.col, bare datepart/type words, identity columns, (max).
        static string Rewrite(string s)
        {
            RegexOptions ic = RegexOptions.IgnoreCase;
            Match m = Regex.Match(s, @"\boutput\s+(inserted\.\w+(\s*,\s*inserted\.\w+)*)", ic);
            if (m.Success)
                s = s.Remove(m.Index, m.Length).TrimEnd() + " RETURNING " + Regex.Replace(m.Groups[1].Value, @"inserted\.", "", ic);
            s = Regex.Replace(s, @"\b(datediff|convert)\s*\(\s*(\w+)(\s*\([^)]*\))?\s*,", "$1('$2',", ic);
            // The identity seed and increment are dropped, so keys start at 1 and step by 1,
            // unlike SQL Server, which honours IDENTITY(seed, increment).
            s = Regex.Replace(s, @"\b(big)?int\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+not\s+null)?(\s+primary\s+key)?", "integer primary key autoincrement", ic);
            // Removing (max) leaves an unbounded type; other lengths stay, and SQLite does not
            // enforce them, unlike SQL Server, which rejects longer text.
            return Regex.Replace(s, @"\(\s*max\s*\)", "", ic);
        }

        // The reader converts by declared type; fall back to the stored text or integer when that fails.
        static object Value(SqliteDataReader r, int i)
        {
            if (r.IsDBNull(i))
                return DBNull.Value;
            try
            {
                return r.GetValue(i);
            }
            catch (Exception)
            {
            }
            try
            {
                return r.GetString(i);
            }
            catch (Exception)
            {
                return r.GetInt64(i);
            }
        }

        public static string Text(object v)
        {
            if (v is DateTime)
                return SqlFunctions.DateText((DateTime)v);
            if (v is double || v is float)
                return Convert.ToDouble(v).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static bool ToBool(object v)
        {
            if (v is bool)
                return (bool)v;
            if (v is string)
                return (string)v == "1" || ((string)v).Equals("true", StringComparison.OrdinalIgnoreCase);
            return Convert.ToDouble(v) != 0;
        }
    }
}
