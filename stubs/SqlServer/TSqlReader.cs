/*
 * The SQL Server stand-in's small T-SQL reader. It runs IF [NOT] EXISTS (...) ... ELSE ...,
 * BEGIN ... END, EXEC ('...') and exec NAME itself, and sends every other statement to SQLite as
 * it stands, once N'...' literals, [bracketed] names, the schema prefixes M1SYSTEM. and dbo.,
 * sys.objects and OBJECT_ID(N'...') are put in SQLite's terms. Stored procedures are rows of the
 * StoredProcedures table (Name without its schema, Body in T-SQL); exec and an RPC call run a
 * body through the same reader.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServer
{
    public class Result
    {
        public string[] Columns { get; set; }

        public List<string[]> Rows { get; set; }

        public int Count { get; set; }
    }

    public class TSqlReader
    {
        private const string SysObjects = "(SELECT lower(Name) AS object_id, 'P' AS type FROM StoredProcedures UNION ALL SELECT lower(name), 'U' FROM sqlite_master WHERE type = 'table')";

        private static readonly Regex tokenPattern = new Regex(@"--[^\n]*|/\*.*?\*/|(N?'(?:[^']|'')*'|\[[^\]]*\]|[\w@#$]+|<>|<=|>=|!=|\|\||\S)", RegexOptions.Singleline);

        private static readonly string[] statementEnds = { "IF", "ELSE", "BEGIN", "END", "EXEC", "EXECUTE" };

        private readonly SqliteConnection connection;

        private readonly List<Result> results;

        public TSqlReader(SqliteConnection connection, List<Result> results)
        {
            this.connection = connection;
            this.results = results;
        }

        public void Run(string sql)
        {
            var tokens = Tokenize(sql);
            var position = 0;
            while (position < tokens.Count) RunStatement(tokens, ref position, true);
        }

        public void RunProcedure(string name)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT Body FROM StoredProcedures WHERE Name = $name";
                command.Parameters.AddWithValue("$name", Normalize(name));
                var body = command.ExecuteScalar() as string ?? throw new InvalidOperationException($"Could not find stored procedure '{name}'.");
                Run(body);
            }
        }

        /// <summary>
        /// Procedures are found by their last dotted part alone, so M1SYSTEM.X and dbo.X are the
        /// same procedure, unlike SQL Server, where the schema tells them apart.
        /// </summary>
        private static string Normalize(string name) => name.Split('.').Last().Trim('[', ']', '"');

        private static bool Is(List<string> tokens, int position, params string[] words)
        {
            return position < tokens.Count && words.Contains(tokens[position], StringComparer.OrdinalIgnoreCase);
        }

        private static List<string> Tokenize(string sql)
        {
            var tokens = new List<string>();
            foreach (Match match in tokenPattern.Matches(sql))
            {
                var token = match.Groups[1].Value;
                if (token == "") continue;
                if (token.StartsWith("N'")) token = token.Substring(1);
                if (token.StartsWith("[")) token = "\"" + token.Trim('[', ']') + "\"";
                tokens.Add(token);
                var count = tokens.Count;
                if (count >= 2 && tokens[count - 1] == "." && Is(tokens, count - 2, "M1SYSTEM", "\"M1SYSTEM\"", "dbo", "\"dbo\""))
                {
                    tokens.RemoveRange(count - 2, 2);
                }
                else if (count >= 3 && Is(tokens, count - 1, "objects") && tokens[count - 2] == "." && Is(tokens, count - 3, "sys"))
                {
                    tokens.RemoveRange(count - 3, 3);
                    tokens.Add(SysObjects);
                }
                else if (count >= 4 && token == ")" && tokens[count - 3] == "(" && Is(tokens, count - 4, "OBJECT_ID") && tokens[count - 2].StartsWith("'"))
                {
                    var name = Normalize(tokens[count - 2].Trim('\'')).ToLowerInvariant();
                    tokens.RemoveRange(count - 4, 4);
                    tokens.Add("'" + name + "'");
                }
            }
            return tokens;
        }

        private void RunStatement(List<string> tokens, ref int position, bool execute)
        {
            if (tokens[position] == ";")
            {
                position++;
            }
            else if (Is(tokens, position, "BEGIN"))
            {
                position++;
                while (position < tokens.Count && !Is(tokens, position, "END")) RunStatement(tokens, ref position, execute);
                position++;
            }
            else if (Is(tokens, position, "IF"))
            {
                var condition = Take(tokens, ref position, true);
                // The condition is evaluated by SQLite inside CASE WHEN, so only predicates SQLite
                // understands work, whereas SQL Server evaluates the T-SQL itself.
                var value = execute && Query("SELECT CASE WHEN " + condition + " THEN 1 ELSE 0 END").Rows[0][0] == "1";
                RunStatement(tokens, ref position, value);
                if (!Is(tokens, position, "ELSE")) return;
                position++;
                RunStatement(tokens, ref position, execute && !value);
            }
            else if (Is(tokens, position, "EXEC", "EXECUTE") && tokens[position + 1] == "(")
            {
                var text = "";
                for (position += 2; tokens[position] != ")"; position++)
                {
                    // Only quoted literals between the parentheses are kept and joined, whereas
                    // SQL Server also builds the text from variables and expressions, which add
                    // nothing here.
                    if (tokens[position].StartsWith("'")) text += tokens[position].Substring(1, tokens[position].Length - 2).Replace("''", "'");
                }
                position++;
                if (execute) Run(text);
            }
            else if (Is(tokens, position, "EXEC", "EXECUTE"))
            {
                for (position++; position + 1 < tokens.Count && tokens[position + 1] == "."; position += 2)
                {
                }
                // Tokens after the procedure name, such as parameters, are not consumed and are
                // run as the next statement, unlike SQL Server, which passes them to the
                // procedure.
                if (execute) RunProcedure(tokens[position]);
                position++;
            }
            else
            {
                var statement = Take(tokens, ref position, false);
                if (execute) results.Add(Query(statement));
            }
        }

        /// <summary>
        /// Takes the tokens of a plain statement up to its end, or of an IF's condition up to the
        /// statement it guards, outside parentheses and CASE ... END.
        /// </summary>
        private static string Take(List<string> tokens, ref int position, bool condition)
        {
            var start = condition ? ++position : position;
            var depth = 0;
            for (; position < tokens.Count; position++)
            {
                if (depth == 0 && (tokens[position] == ";" || Is(tokens, position, statementEnds) || (condition && Is(tokens, position, "SELECT", "UPDATE", "INSERT", "DELETE", "CREATE", "DROP")))) break;
                if (tokens[position] == "(" || Is(tokens, position, "CASE")) depth++;
                if (tokens[position] == ")" || (depth > 0 && Is(tokens, position, "END"))) depth--;
            }
            return string.Join(" ", tokens.GetRange(start, position - start));
        }

        private Result Query(string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    if (reader.FieldCount == 0) return new Result { Count = reader.RecordsAffected };
                    var result = new Result
                    {
                        Columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray(),
                        Rows = new List<string[]>()
                    };
                    while (reader.Read())
                    {
                        result.Rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)).ToArray());
                    }
                    result.Count = result.Rows.Count;
                    return result;
                }
            }
        }
    }
}
