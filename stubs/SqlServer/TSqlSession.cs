// Part of the SQL Server stand-in (see Program.cs): runs T-SQL on SQLite by rewriting only the
// forms that this project's queries and schema use.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

/// <summary>What one statement gave: a result set (Columns and Rows) or a count of rows.</summary>
public class StatementResult
{
    public string Command;
    public List<string> Columns;
    public List<object[]> Rows;
    public int RowsAffected = -1;
}

/// <summary>One SQLite connection, as one SQL Server session; DECLAREd variables live per batch.</summary>
public sealed class TSqlSession : IDisposable
{
    private static readonly HashSet<string> StatementStarts = new HashSet<string>
        { "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "CREATE", "DROP", "ALTER" };
    private const string Now = "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')";

    private readonly SqliteConnection _connection;

    public TSqlSession(string connectionString)
    {
        _connection = new SqliteConnection(connectionString);
        _connection.Open();
    }

    public void Dispose() => _connection.Dispose();

    /// <summary>
    /// Runs each statement of the batch in turn. On the first failure it stops and returns what
    /// ran before it, with the message in error.
    /// </summary>
    public List<StatementResult> Execute(string batch, Dictionary<string, object> parameters, out string error)
    {
        var variables = parameters.ToDictionary(p => p.Key.ToLowerInvariant(), p => p.Value);
        var results = new List<StatementResult>();
        error = null;
        try
        {
            // The first failing statement ends the whole batch, while in SQL Server many statement
            // errors, such as a constraint violation, end only that statement and the rest of the
            // batch goes on.
            foreach (var statement in Split(Tokenize(batch)))
            {
                var result = ExecuteStatement(statement, variables);
                if (result != null)
                {
                    results.Add(result);
                }
            }
        }
        catch (Exception exc)
        {
            error = exc.Message;
        }

        return results;
    }

    private StatementResult ExecuteStatement(List<string> tokens, Dictionary<string, object> variables)
    {
        string command = tokens[0].ToUpperInvariant();
        if (command == "DECLARE")
        {
            // An initial value, as in DECLARE @x INT = 5, is not assigned: every declared variable
            // starts as NULL here, where SQL Server gives it that value.
            foreach (var name in tokens.Where(t => t.StartsWith("@")))
            {
                variables[name.ToLowerInvariant()] = DBNull.Value;
            }

            return null;
        }

        // SELECT @a = x, @b = y FROM ...: the variables take the values of the last row.
        var assigned = new List<string>();
        if (command == "SELECT" && tokens.Count > 2 && tokens[1].StartsWith("@") && tokens[2] == "=")
        {
            var select = new List<string> { "SELECT" };
            int i = 1;
            while (i < tokens.Count && !IsFrom(tokens, i))
            {
                assigned.Add(tokens[i].ToLowerInvariant());
                int end = i + 2;
                for (int depth = 0; end < tokens.Count && !(depth == 0 && (tokens[end] == "," || IsFrom(tokens, end))); end++)
                {
                    depth += tokens[end] == "(" ? 1 : tokens[end] == ")" ? -1 : 0;
                }

                select.AddRange(tokens.Skip(i + 2).Take(end - i - 2));
                select.Add(",");
                i = tokens.Count > end && tokens[end] == "," ? end + 1 : end;
            }

            select.RemoveAt(select.Count - 1);
            select.AddRange(tokens.Skip(i));
            tokens = select;
        }

        using var sqlite = _connection.CreateCommand();
        sqlite.CommandText = Rewrite(tokens);
        foreach (var name in Regex.Matches(sqlite.CommandText, @"@\w+").Select(m => m.Value).Distinct())
        {
            if (variables.TryGetValue(name, out var value))
            {
                sqlite.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
        }

        using var reader = sqlite.ExecuteReader();
        var result = new StatementResult { Command = command };
        if (reader.FieldCount == 0)
        {
            result.RowsAffected = reader.RecordsAffected;
            return result;
        }

        result.Columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
        result.Rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            result.Rows.Add(row);
        }

        result.RowsAffected = result.Rows.Count;
        if (assigned.Count > 0)
        {
            for (int c = 0; c < assigned.Count && result.Rows.Count > 0; c++)
            {
                variables[assigned[c]] = result.Rows[^1][c];
            }

            result.Columns = null;
            result.Rows = null;
        }

        return result;
    }

    private static bool IsFrom(List<string> tokens, int i) =>
        tokens[i].Equals("FROM", StringComparison.OrdinalIgnoreCase);

    /// <summary>Turns the T-SQL forms that the project uses into their SQLite equivalents.</summary>
    private static string Rewrite(List<string> t)
    {
        var output = new List<string>();
        string limit = null;
        for (int i = 0; i < t.Count; i++)
        {
            string upper = t[i].ToUpperInvariant();
            if (upper == "TOP" && i > 0 && t[i - 1].Equals("SELECT", StringComparison.OrdinalIgnoreCase))
            {
                limit = t[i + 1] == "(" ? t[i + 2] : t[i + 1];
                i += t[i + 1] == "(" ? 3 : 1;
            }
            else if (upper == "WITH" && At(t, i + 1, "(") && At(t, i + 2, "NOLOCK") && At(t, i + 3, ")"))
            {
                i += 3;
            }
            else if (IsCall(t, i, "GETDATE"))
            {
                output.Add(Now);
                i += 2;
            }
            else if (IsCall(t, i, "SCOPE_IDENTITY"))
            {
                // last_insert_rowid() gives the last row inserted on this connection into any
                // table, including in an earlier batch, and 0 when there is none, where
                // SCOPE_IDENTITY gives only an identity value inserted in the current scope and
                // NULL otherwise.
                output.Add("last_insert_rowid()");
                i += 2;
            }
            else if (upper == "ISNULL")
            {
                // IFNULL keeps the type of whichever argument it returns, while SQL Server's
                // ISNULL converts the result to the type of its first argument, so a longer
                // replacement can be cut there but not here.
                output.Add("IFNULL");
            }
            else if (upper == "CONVERT" && At(t, i + 1, "("))
            {
                int close = Matching(t, i + 1);
                int comma = t.IndexOf(",", i + 2);
                output.Add(ConvertTo(t.GetRange(i + 2, comma - i - 2), Rewrite(t.GetRange(comma + 1, close - comma - 1))));
                i = close;
            }
            else if (upper == "IDENTITY")
            {
                // INT IDENTITY(1,1) PRIMARY KEY becomes SQLite's INTEGER PRIMARY KEY, its rowid.
                i = At(t, i + 1, "(") ? Matching(t, i + 1) : i;
                if (output.Count > 0 && output[^1].Equals("INT", StringComparison.OrdinalIgnoreCase))
                {
                    output[^1] = "INTEGER";
                }
            }
            else if (t[i] == "(" && At(t, i + 1, "MAX") && At(t, i + 2, ")"))
            {
                i += 2;
            }
            else
            {
                // Parameters and variables are matched whatever their case, as SQL Server does.
                output.Add(t[i].StartsWith("@") ? t[i].ToLowerInvariant() : t[i]);
            }
        }

        if (limit != null)
        {
            output.Add("LIMIT " + limit);
        }

        return string.Join(" ", output);
    }

    private static string ConvertTo(List<string> type, string value)
    {
        switch (type[0].ToUpperInvariant())
        {
            case "DATETIME":
                // The milliseconds are kept as they are, while SQL Server's DATETIME rounds them
                // to steps of one three-hundredth of a second.
                return $"strftime('%Y-%m-%d %H:%M:%f', {value})";
            case "SMALLDATETIME":
                return $"strftime('%Y-%m-%d %H:%M:00', {value}, '+30 seconds')";
            case "DATE":
                return $"date({value})";
            case "TIME":
                return $"strftime('%H:%M:%f', {value})";
            case "VARCHAR":
            case "NVARCHAR":
                // CONVERT(VARCHAR, x) is 30 characters long; (MAX) has no limit.
                string length = type.Count > 2 ? type[2] : "30";
                return length.Equals("MAX", StringComparison.OrdinalIgnoreCase)
                    ? $"CAST({value} AS TEXT)"
                    : $"substr(CAST({value} AS TEXT), 1, {length})";
            default:
                throw new NotSupportedException($"CONVERT to {string.Join("", type)} is not supported.");
        }
    }

    private static bool At(List<string> t, int i, string text) =>
        i < t.Count && t[i].Equals(text, StringComparison.OrdinalIgnoreCase);

    private static bool IsCall(List<string> t, int i, string name) =>
        At(t, i, name) && At(t, i + 1, "(") && At(t, i + 2, ")");

    private static int Matching(List<string> t, int open)
    {
        int depth = 0;
        for (int i = open; i < t.Count; i++)
        {
            depth += t[i] == "(" ? 1 : t[i] == ")" ? -1 : 0;
            if (depth == 0)
            {
                return i;
            }
        }

        throw new InvalidOperationException("Incorrect syntax: a parenthesis is not closed.");
    }

    /// <summary>
    /// Statements end at a semicolon or where a new one begins: T-SQL needs no separator.
    /// </summary>
    private static List<List<string>> Split(List<string> tokens)
    {
        var statements = new List<List<string>>();
        var current = new List<string>();
        int depth = 0;
        foreach (var token in tokens)
        {
            bool starts = depth == 0 && current.Count > 0 && StatementStarts.Contains(token.ToUpperInvariant());
            if ((token == ";" && depth == 0) || starts)
            {
                if (current.Count > 0)
                {
                    statements.Add(current);
                }

                current = new List<string>();
                if (token == ";")
                {
                    continue;
                }
            }

            depth += token == "(" ? 1 : token == ")" ? -1 : 0;
            current.Add(token);
        }

        if (current.Count > 0)
        {
            statements.Add(current);
        }

        return statements;
    }

    private static List<string> Tokenize(string sql)
    {
        var tokens = new List<string>();
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            int start = i;
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            if (c == '-' && Next(sql, i) == '-')
            {
                while (i < sql.Length && sql[i] != '\n') i++;
                continue;
            }

            if (c == '/' && Next(sql, i) == '*')
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 2;
                continue;
            }

            if (c == '\'')
            {
                for (i++; i < sql.Length; i++)
                {
                    if (sql[i] == '\'' && Next(sql, i) == '\'') i++;
                    else if (sql[i] == '\'') break;
                }

                i++;
            }
            else if (c == '[' || c == '"')
            {
                int end = sql.IndexOf(c == '[' ? ']' : '"', i + 1);
                i = end < 0 ? sql.Length : end + 1;
            }
            else if (IsWordChar(c) || c == '@')
            {
                for (i++; i < sql.Length && IsWordChar(sql[i]); i++) { }
            }
            else
            {
                i += "<>!".IndexOf(c) >= 0 && "=>".IndexOf(Next(sql, i)) >= 0 ? 2 : 1;
            }

            tokens.Add(sql.Substring(start, Math.Min(i, sql.Length) - start));
        }

        return tokens;
    }

    private static char Next(string sql, int i) => i + 1 < sql.Length ? sql[i + 1] : '\0';

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '#' || c == '$';
}
