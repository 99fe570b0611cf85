// A stand-in for Microsoft SQL Server: runs T-SQL batches and procedure calls against the SQLite files of
// the data folder, rewriting what SQLite lacks (MERGE, table variables, INSERT ... EXEC, three-part names,
// sys catalog views, system procedures, SERVERPROPERTY, SCOPE_IDENTITY, SYSTEM_USER, ...).
namespace SqlServer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using Mono.Data.Sqlite;

    public class Engine
    {
        private readonly Storage storage;
        private readonly Session session;
        private SqliteConnection connection;
        private HashSet<string> attached;

        public Engine(Storage storage, Session session)
        {
            this.storage = storage;
            this.session = session;
        }

        /// <summary>
        /// Variables, table variables and SCOPE_IDENTITY of one batch or procedure call.
        /// </summary>
        private class Scope
        {
            public Dictionary<string, Variable> Variables { get; } = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Tables { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public object ScopeIdentity { get; set; }
            public long RowCount { get; set; }
            public bool Returned { get; set; }
            public string Source { get; set; }
        }

        private class Variable
        {
            public string Type { get; set; }
            public object Value { get; set; }
        }

        #region Entry points
        public void ExecuteBatch(string text, Dictionary<string, object> parameters, List<Outcome> outcomes)
        {
            var scope = new Scope { Source = text };
            foreach (var parameter in parameters)
            {
                scope.Variables[parameter.Key] = new Variable { Value = parameter.Value };
            }

            try
            {
                Connect();
                Run(Tokens.Parse(text), scope, outcomes);
            }
            catch (SqliteException ex)
            {
                throw Translate(ex);
            }
            finally
            {
                Disconnect();
            }
        }

        public void ExecuteProcedure(string name, List<KeyValuePair<string, object>> arguments, List<Outcome> outcomes)
        {
            try
            {
                Connect();
                CallProcedure(name, arguments, outcomes);
            }
            catch (SqliteException ex)
            {
                throw Translate(ex);
            }
            finally
            {
                Disconnect();
            }
        }

        private void Connect()
        {
            var file = storage.DatabaseFile(session.Database);
            if (file == null)
            {
                throw new SqlServerException(911, string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", session.Database));
            }

            connection = Storage.Open(file);
            attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        private void Disconnect()
        {
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }
        #endregion

        #region Statements
        private void Run(List<Node> nodes, Scope scope, List<Outcome> outcomes)
        {
            foreach (var node in nodes)
            {
                if (scope.Returned)
                {
                    return;
                }

                Run(node, scope, outcomes);
            }
        }

        private void Run(Node node, Scope scope, List<Outcome> outcomes)
        {
            if (node.Block != null)
            {
                Run(node.Block, scope, outcomes);
            }
            else if (node.Tokens[0].IsWord("IF"))
            {
                if (IsTrue(Evaluate(node.Tokens, 1, node.Tokens.Count, scope)))
                {
                    if (node.Then != null)
                    {
                        Run(node.Then, scope, outcomes);
                    }
                }
                else if (node.Else != null)
                {
                    Run(node.Else, scope, outcomes);
                }
            }
            else
            {
                try
                {
                    Statement(node.Tokens, scope, outcomes);
                }
                catch (SqliteException ex)
                {
                    throw Translate(ex);
                }
            }
        }

        private void Statement(List<Token> tokens, Scope scope, List<Outcome> outcomes)
        {
            var first = tokens[0];
            var second = tokens.Count > 1 ? tokens[1] : new Token { Kind = TokenKind.Symbol, Text = "" };
            switch (first.Kind == TokenKind.Word ? first.Text.ToUpperInvariant() : "")
            {
                case "DECLARE":
                    Declare(tokens, scope);
                    return;
                case "SET":
                    // SET options such as SET NOCOUNT ON are accepted and ignored in this stub,
                    // while SQL Server applies them to the session.
                    if (second.Kind == TokenKind.Variable)
                    {
                        var variable = Lookup(scope, second.Text);
                        variable.Value = Coerce(Evaluate(tokens, 3, tokens.Count, scope), variable.Type);
                    }

                    return;
                case "SELECT":
                    // A SELECT that assigns variables, such as SELECT @v = col FROM t, is sent as
                    // written, so here it returns a result set of comparisons and leaves @v
                    // unchanged. SQL Server assigns @v and returns no result set.
                    outcomes.Add(Query(Render(tokens, 0, tokens.Count, scope), scope));
                    return;
                case "INSERT":
                    if (tokens.Any(t => t.IsWord("EXEC") || t.IsWord("EXECUTE")))
                    {
                        InsertExecute(tokens, scope, outcomes);
                    }
                    else
                    {
                        Insert(Render(tokens, 0, tokens.Count, scope), Target(tokens, scope), scope, outcomes);
                    }

                    return;
                case "UPDATE":
                case "DELETE":
                    outcomes.Add(Query(Render(tokens, 0, tokens.Count, scope), scope));
                    return;
                case "MERGE":
                    Merge(tokens, scope, outcomes);
                    return;
                case "EXEC":
                case "EXECUTE":
                    Execute(tokens, scope, outcomes);
                    return;
                case "CREATE":
                case "ALTER":
                    Create(tokens, scope, outcomes);
                    return;
                case "DROP":
                    Drop(tokens, scope, outcomes);
                    return;
                case "USE":
                    var database = storage.DatabaseName(second.Text);
                    if (database == null)
                    {
                        throw new SqlServerException(911, string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", second.Text));
                    }

                    Disconnect();
                    session.Database = database;
                    Connect();
                    return;
                case "PRINT":
                    // PRINT output is dropped here, while SQL Server returns it to the client as
                    // an informational message.
                    return;
                case "RETURN":
                    // A value after RETURN is not read, so a caller never gets a return status
                    // here. SQL Server returns that status, 0 by default.
                    scope.Returned = true;
                    return;
                case "RAISERROR":
                    RaiseError(tokens, scope);
                    return;
                case "THROW":
                    // Only the three-argument form is read here. SQL Server also accepts a bare
                    // THROW inside a CATCH block to rethrow the caught error.
                    var arguments = Arguments(tokens, 1, tokens.Count);
                    throw new SqlServerException(
                        Convert.ToInt32(Evaluate(tokens, arguments[0].Key, arguments[0].Value, scope)),
                        Convert.ToString(Evaluate(tokens, arguments[1].Key, arguments[1].Value, scope)),
                        16,
                        Convert.ToInt32(Evaluate(tokens, arguments[2].Key, arguments[2].Value, scope)));
                // Statements with no case above, for example TRUNCATE TABLE or GRANT, fail here
                // with error 102, though SQL Server runs them.
                default:
                    throw new SqlServerException(102, string.Format("Incorrect syntax near '{0}'.", first.Text));
            }
        }

        private void Declare(List<Token> tokens, Scope scope)
        {
            int i = 1;
            while (i < tokens.Count)
            {
                var name = tokens[i++].Text;
                if (i < tokens.Count && tokens[i].IsWord("AS"))
                {
                    i++;
                }

                if (tokens[i].IsWord("TABLE"))
                {
                    int close = Close(tokens, i + 1);
                    var table = "tv_" + name.Substring(1).ToLowerInvariant();
                    scope.Tables[name] = table;
                    // The temp table stays on the connection until the call ends. If a procedure
                    // that declares a table variable runs twice in one batch, the second CREATE
                    // meets error 2714 here, whereas SQL Server gives each scope its own table
                    // variable.
                    Run("CREATE TEMP TABLE \"" + table + "\" (" + Definitions(tokens, i + 2, close, scope) + ")", scope);
                    i = close + 1;
                }
                else
                {
                    int end = i;
                    while (end < tokens.Count && !tokens[end].IsSymbol("=") && !tokens[end].IsSymbol(","))
                    {
                        end++;
                    }

                    var type = Text(tokens, i, end);
                    object value = null;
                    i = end;
                    if (i < tokens.Count && tokens[i].IsSymbol("="))
                    {
                        end = NextComma(tokens, i + 1, tokens.Count);
                        value = Evaluate(tokens, i + 1, end, scope);
                        i = end;
                    }

                    scope.Variables[name] = new Variable { Type = type, Value = Coerce(value, type) };
                }

                if (i < tokens.Count && tokens[i].IsSymbol(","))
                {
                    i++;
                }
            }
        }

        private void RaiseError(List<Token> tokens, Scope scope)
        {
            var arguments = Arguments(tokens, 2, Close(tokens, 1));
            var values = arguments.Select(a => Evaluate(tokens, a.Key, a.Value, scope)).ToList();
            int severity = Convert.ToInt32(values[1]);
            // A numeric first argument is used as the message text itself, while SQL Server looks
            // such an id up in sys.messages.
            var message = Convert.ToString(values[0], CultureInfo.InvariantCulture);
            int next = 3;
            // Flag, width and precision parts of a placeholder are ignored here, and only s, d, i
            // and u are replaced. SQL Server also honours width and precision and supports o, x
            // and X.
            message = Regex.Replace(message, "%[-+ 0#]*[0-9]*[sdiu]", m => next < values.Count ? Convert.ToString(values[next++], CultureInfo.InvariantCulture) : "(null)");
            // At severity 10 or below nothing reaches the client in this stub, while SQL Server
            // returns the text as an informational message.
            if (severity > 10)
            {
                throw new SqlServerException(50000, message, severity, Convert.ToInt32(values[2]));
            }
        }
        #endregion

        #region Queries
        private Outcome Query(string sql, Scope scope)
        {
            using (var command = Command(sql, scope))
            using (var reader = command.ExecuteReader())
            {
                if (reader.FieldCount == 0)
                {
                    scope.RowCount = reader.RecordsAffected;
                    return new Outcome { RowCount = reader.RecordsAffected };
                }

                var result = new ResultSet();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var name = reader.GetName(i);
                    // A name with a space, parenthesis, @ or quote is blanked, which matches SQL
                    // Server leaving computed columns unnamed. An alias that itself holds a space
                    // is blanked too, where SQL Server keeps it.
                    result.Columns.Add(new Column { Name = Regex.IsMatch(name, @"[\s(@']") ? "" : name, DeclaredType = reader.GetDataTypeName(i) });
                }

                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                    {
                        if (reader.IsDBNull(i))
                        {
                            row[i] = DBNull.Value;
                            continue;
                        }

                        try
                        {
                            row[i] = reader.GetValue(i);
                        }
                        catch (Exception)
                        {
                            row[i] = reader.GetString(i);
                        }
                    }

                    result.Rows.Add(row);
                }

                scope.RowCount = result.Rows.Count;
                return new Outcome { Result = result };
            }
        }

        private object Scalar(string sql, Scope scope)
        {
            using (var command = Command(sql, scope))
            {
                return command.ExecuteScalar();
            }
        }

        private int Run(string sql, Scope scope)
        {
            using (var command = Command(sql, scope))
            {
                return command.ExecuteNonQuery();
            }
        }

        private object Evaluate(List<Token> tokens, int start, int end, Scope scope)
        {
            var value = Scalar("SELECT " + Render(tokens, start, end, scope), scope);
            return value is DBNull ? null : value;
        }

        private static bool IsTrue(object value)
        {
            return value != null && Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
        }

        /// <summary>
        /// A command with the variables the SQL names bound as parameters.
        /// </summary>
        private SqliteCommand Command(string sql, Scope scope)
        {
            var command = new SqliteCommand(sql, connection);
            foreach (Match match in Regex.Matches(sql, @"(?<![\w@])@[\w#$@]+"))
            {
                var name = match.Value.ToLowerInvariant();
                if (command.Parameters.Contains(name))
                {
                    continue;
                }

                object value;
                switch (name)
                {
                    case "@__system_user": value = session.LoginName ?? ""; break;
                    case "@__scope_identity": value = scope.ScopeIdentity; break;
                    case "@__db_name": value = session.Database; break;
                    case "@__rowcount": value = scope.RowCount; break;
                    default:
                        Variable variable;
                        if (!scope.Variables.TryGetValue(name, out variable))
                        {
                            continue;
                        }

                        value = variable.Value;
                        break;
                }

                command.Parameters.Add(new SqliteParameter(name, Bindable(value)));
            }

            return command;
        }

        private static object Bindable(object value)
        {
            if (value == null || value is DBNull)
            {
                return DBNull.Value;
            }

            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }

            if (value is bool)
            {
                return (bool)value ? 1L : 0L;
            }

            if (value is byte || value is short || value is int)
            {
                return Convert.ToInt64(value);
            }

            if (value is float || value is decimal)
            {
                return Convert.ToDouble(value);
            }

            if (value is Guid)
            {
                return value.ToString();
            }

            return value;
        }

        private static object Coerce(object value, string type)
        {
            if (value == null || value is DBNull || string.IsNullOrEmpty(type))
            {
                return value;
            }

            var baseType = type.ToLowerInvariant().Split('(')[0].Trim();
            switch (baseType)
            {
                case "int":
                case "bigint":
                case "smallint":
                case "tinyint":
                case "bit":
                    // bit keeps any integer here, so 5 stays 5, while SQL Server stores any
                    // nonzero value as 1.
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case "float":
                case "real":
                case "decimal":
                case "numeric":
                    // decimal and numeric become double here, so the declared scale is lost, along
                    // with precision beyond about 15 digits. SQL Server keeps exact values rounded
                    // to the scale.
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case "varchar":
                case "nvarchar":
                case "char":
                case "nchar":
                case "sysname":
                    // The length in the type is not applied, so a value longer than varchar(n)
                    // stays whole here. SQL Server cuts it to n characters on assignment.
                    return WireTypes.Text(value);
                default:
                    return value;
            }
        }

        private static Variable Lookup(Scope scope, string name)
        {
            Variable variable;
            if (!scope.Variables.TryGetValue(name, out variable))
            {
                throw new SqlServerException(137, string.Format("Must declare the scalar variable \"{0}\".", name), 15, 2);
            }

            return variable;
        }

        private void Insert(string sql, string target, Scope scope, List<Outcome> outcomes)
        {
            int rows = Run(sql, scope);
            scope.RowCount = rows;
            if (rows > 0 && target != null && IsIdentityTable(target))
            {
                scope.ScopeIdentity = Scalar("SELECT last_insert_rowid()", scope);
            }

            outcomes.Add(new Outcome { RowCount = rows });
        }

        private bool IsIdentityTable(string target)
        {
            var name = target.Trim();
            var schema = "main";
            int dot = name.LastIndexOf('.');
            if (dot > 0)
            {
                schema = name.Substring(0, dot);
                name = name.Substring(dot + 1);
            }

            using (var command = new SqliteCommand("SELECT COUNT(*) FROM " + schema + ".sqlite_master WHERE type = 'table' AND name = @table AND sql LIKE '%AUTOINCREMENT%'", connection))
            {
                command.Parameters.AddWithValue("@table", name.Trim('"').Replace("\"\"", "\""));
                return Convert.ToInt64(command.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// The rendered target table of an INSERT.
        /// </summary>
        private string Target(List<Token> tokens, Scope scope)
        {
            int i = 1;
            if (tokens[i].IsWord("INTO"))
            {
                i++;
            }

            return Render(tokens, i, NameEnd(tokens, i), scope);
        }

        private void InsertExecute(List<Token> tokens, Scope scope, List<Outcome> outcomes)
        {
            int execute = tokens.FindIndex(t => t.IsWord("EXEC") || t.IsWord("EXECUTE"));
            int i = tokens[1].IsWord("INTO") ? 2 : 1;
            var target = Render(tokens, i, execute, scope);
            var captured = new List<Outcome>();
            Execute(tokens.GetRange(execute, tokens.Count - execute), scope, captured);
            int rows = 0;
            foreach (var outcome in captured.Where(o => o.Result != null))
            {
                foreach (var row in outcome.Result.Rows)
                {
                    var names = Enumerable.Range(0, row.Length).Select(n => "@__value" + n).ToList();
                    using (var command = new SqliteCommand("INSERT INTO " + target + " VALUES (" + string.Join(", ", names) + ")", connection))
                    {
                        for (int n = 0; n < row.Length; n++)
                        {
                            command.Parameters.Add(new SqliteParameter(names[n], Bindable(row[n])));
                        }

                        rows += command.ExecuteNonQuery();
                    }
                }
            }

            scope.RowCount = rows;
            outcomes.Add(new Outcome { RowCount = rows });
        }

        /// <summary>
        /// MERGE target [AS] alias USING (SELECT values) AS source(columns) ON condition
        /// WHEN MATCHED THEN UPDATE SET ... | DELETE WHEN NOT MATCHED THEN INSERT (...) VALUES (...).
        /// </summary>
        private void Merge(List<Token> tokens, Scope scope, List<Outcome> outcomes)
        {
            int i = tokens[1].IsWord("INTO") ? 2 : 1;
            int nameEnd = NameEnd(tokens, i);
            var target = Render(tokens, i, nameEnd, scope);
            i = nameEnd;
            if (tokens[i].IsWord("AS"))
            {
                i++;
            }

            string alias = target;
            if (!tokens[i].IsWord("USING"))
            {
                alias = Quote(tokens[i++].Text);
            }

            int sourceClose = Close(tokens, i + 1);
            var sourceValues = Arguments(tokens, i + 3, sourceClose);
            i = sourceClose + 1;
            if (tokens[i].IsWord("AS"))
            {
                i++;
            }

            var sourceAlias = tokens[i++].Text;
            int columnsClose = Close(tokens, i);
            var sourceColumns = Arguments(tokens, i + 1, columnsClose).Select(a => tokens[a.Key].Text).ToList();
            i = columnsClose + 1;

            // Source references become the source expressions.
            var replaced = new List<Token>();
            for (int j = 0; j < tokens.Count; j++)
            {
                int column;
                if (j > i && j + 2 < tokens.Count && tokens[j].IsName && string.Equals(tokens[j].Text, sourceAlias, StringComparison.OrdinalIgnoreCase) && tokens[j + 1].IsSymbol(".") && (column = sourceColumns.FindIndex(c => string.Equals(c, tokens[j + 2].Text, StringComparison.OrdinalIgnoreCase))) >= 0)
                {
                    replaced.Add(new Token { Kind = TokenKind.Symbol, Text = "(" });
                    replaced.AddRange(tokens.GetRange(sourceValues[column].Key, sourceValues[column].Value - sourceValues[column].Key));
                    replaced.Add(new Token { Kind = TokenKind.Symbol, Text = ")" });
                    j += 2;
                    continue;
                }

                replaced.Add(tokens[j]);
            }

            tokens = replaced;
            int on = i + 1;
            int when = FindWord(tokens, on, "WHEN");
            var condition = Render(tokens, on, when, scope);
            int matchedStart = -1, notMatchedStart = -1;
            int clauseEnd = tokens.Count;
            for (int j = when; j < tokens.Count; j = FindWord(tokens, j + 1, "WHEN"))
            {
                int then = FindWord(tokens, j, "THEN");
                if (tokens[j + 1].IsWord("NOT"))
                {
                    notMatchedStart = then + 1;
                }
                else
                {
                    matchedStart = then + 1;
                }
            }

            // The source is a single row of values, so the whole MERGE takes one branch: one
            // UPDATE or DELETE of all matching target rows, or one INSERT. SQL Server matches each
            // source row of a multi-row source on its own and also supports an OUTPUT clause.
            bool matched = Convert.ToInt64(Scalar("SELECT COUNT(*) FROM " + target + " AS " + alias + " WHERE " + condition, scope)) > 0;
            if (matched && matchedStart >= 0)
            {
                int end = FindWord(tokens, matchedStart, "WHEN");
                int rows;
                if (tokens[matchedStart].IsWord("DELETE"))
                {
                    rows = Run("DELETE FROM " + target + " AS " + alias + " WHERE " + condition, scope);
                }
                else
                {
                    var assignments = Arguments(tokens, matchedStart + 2, end).Select(a =>
                    {
                        int equals = a.Key;
                        while (!tokens[equals].IsSymbol("="))
                        {
                            equals++;
                        }

                        return Quote(tokens[equals - 1].Text) + " = " + Render(tokens, equals + 1, a.Value, scope);
                    });
                    rows = Run("UPDATE " + target + " AS " + alias + " SET " + string.Join(", ", assignments) + " WHERE " + condition, scope);
                }

                scope.RowCount = rows;
                outcomes.Add(new Outcome { RowCount = rows });
            }
            else if (!matched && notMatchedStart >= 0)
            {
                int end = FindWord(tokens, notMatchedStart, "WHEN");
                Insert("INSERT INTO " + target + " " + Render(tokens, notMatchedStart + 1, end, scope), target, scope, outcomes);
            }
            else
            {
                scope.RowCount = 0;
                outcomes.Add(new Outcome { RowCount = 0 });
            }
        }
        #endregion

        #region Procedures
        private void Execute(List<Token> tokens, Scope scope, List<Outcome> outcomes)
        {
            int i = 1;
            if (tokens[i].IsSymbol("("))
            {
                var text = Convert.ToString(Evaluate(tokens, i + 1, Close(tokens, i), scope));
                Run(Tokens.Parse(text), new Scope { Source = text }, outcomes);
                return;
            }

            int nameEnd = NameEnd(tokens, i);
            var name = tokens[nameEnd - 1].Text;
            var arguments = new List<KeyValuePair<string, object>>();
            foreach (var argument in Arguments(tokens, nameEnd, tokens.Count))
            {
                int start = argument.Key;
                int end = argument.Value;
                string parameter = "";
                if (tokens[start].Kind == TokenKind.Variable && start + 1 < end && tokens[start + 1].IsSymbol("="))
                {
                    parameter = tokens[start].Text;
                    start += 2;
                }

                if (tokens[end - 1].IsWord("OUTPUT") || tokens[end - 1].IsWord("OUT"))
                {
                    end--;
                }

                // OUTPUT is dropped and the value is passed in only, so the caller's variable is
                // never updated here. SQL Server copies the parameter's final value back into it.
                arguments.Add(new KeyValuePair<string, object>(parameter, Evaluate(tokens, start, end, scope)));
            }

            CallProcedure(name, arguments, outcomes);
        }

        private static object Argument(List<KeyValuePair<string, object>> arguments, int position, string name)
        {
            var named = arguments.FirstOrDefault(a => string.Equals(a.Key, name, StringComparison.OrdinalIgnoreCase));
            if (named.Key != null)
            {
                return named.Value is DBNull ? null : named.Value;
            }

            return position < arguments.Count && arguments[position].Key == "" && !(arguments[position].Value is DBNull) ? arguments[position].Value : null;
        }

        private void CallProcedure(string name, List<KeyValuePair<string, object>> arguments, List<Outcome> outcomes)
        {
            var scope = new Scope();
            switch (name.ToLowerInvariant())
            {
                case "sp_executesql":
                    var text = Convert.ToString(Argument(arguments, 0, "@stmt"));
                    var inner = new Scope { Source = text };
                    // Values after the @params argument are bound by their names only, and the
                    // @params declaration is never read. Values passed without names, which SQL
                    // Server binds in declared order, are therefore not bound to any variable
                    // here.
                    foreach (var argument in arguments.Skip(2))
                    {
                        inner.Variables[argument.Key] = new Variable { Value = argument.Value };
                    }

                    Run(Tokens.Parse(text), inner, outcomes);
                    return;
                case "sp_addlinkedserver":
                    AddLinkedServer(arguments, scope);
                    return;
                case "sp_serveroption":
                    ServerOption(arguments, scope);
                    return;
                case "sp_dropserver":
                    var server = Convert.ToString(Argument(arguments, 0, "@server"));
                    if (Run("DELETE FROM " + MasterSchema() + ".sys_servers WHERE server_id <> 0 AND name = " + Literal(server), scope) == 0)
                    {
                        throw new SqlServerException(15015, string.Format("The server '{0}' does not exist. Use sp_helpserver to show available servers.", server), 16, 1);
                    }

                    return;
                case "xp_fileexist":
                    outcomes.Add(new Outcome { Result = FileExists(Convert.ToString(Argument(arguments, 0, "@filename"))) });
                    return;
                case "xp_dirtree":
                    outcomes.Add(new Outcome { Result = DirectoryTree(Convert.ToString(Argument(arguments, 0, "@path")), Convert.ToInt32(Argument(arguments, 1, "@depth") ?? 0), Convert.ToInt32(Argument(arguments, 2, "@file") ?? 0)) });
                    return;
                case "xp_fixeddrives":
                    outcomes.Add(new Outcome { Result = FixedDrives() });
                    return;
            }

            string parameters = null;
            string definition = null;
            using (var command = new SqliteCommand("SELECT parameters, definition FROM main.sys_procedures WHERE name = @name", connection))
            {
                command.Parameters.AddWithValue("@name", name);
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        parameters = reader.GetString(0);
                        definition = reader.GetString(1);
                    }
                }
            }

            if (definition == null)
            {
                throw new SqlServerException(2812, string.Format("Could not find stored procedure '{0}'.", name), 16, 62);
            }

            scope.Source = definition;
            int position = 0;
            foreach (var line in parameters.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split('\t');
                object value;
                var named = arguments.FirstOrDefault(a => string.Equals(a.Key, parts[0], StringComparison.OrdinalIgnoreCase));
                if (named.Key != null)
                {
                    value = named.Value;
                }
                else if (position < arguments.Count && arguments[position].Key == "")
                {
                    value = arguments[position].Value;
                }
                else if (parts[2].Length > 0)
                {
                    var tokens = Tokens.Read(parts[2]);
                    value = Evaluate(tokens, 0, tokens.Count, scope);
                }
                else
                {
                    throw new SqlServerException(201, string.Format("Procedure or function '{0}' expects parameter '{1}', which was not supplied.", name, parts[0]), 16, 4);
                }

                position++;
                scope.Variables[parts[0]] = new Variable { Type = parts[1], Value = Coerce(value is DBNull ? null : value, parts[1]) };
            }

            try
            {
                Run(Tokens.Parse(definition), scope, outcomes);
            }
            catch (SqlServerException ex)
            {
                ex.Procedure = name;
                throw;
            }
        }

        private void AddLinkedServer(List<KeyValuePair<string, object>> arguments, Scope scope)
        {
            var server = Convert.ToString(Argument(arguments, 0, "@server"));
            var master = MasterSchema();
            if (Convert.ToInt64(Scalar("SELECT COUNT(*) FROM " + master + ".sys_servers WHERE name = " + Literal(server), scope)) > 0)
            {
                throw new SqlServerException(15028, string.Format("The server '{0}' already exists.", server), 16, 1);
            }

            var product = Convert.ToString(Argument(arguments, 1, "@srvproduct"));
            var provider = Convert.ToString(Argument(arguments, 2, "@provider") ?? "SQLNCLI");
            var dataSource = Convert.ToString(Argument(arguments, 3, "@datasrc") ?? server);
            Run("INSERT INTO " + master + ".sys_servers (server_id, name, product, provider, data_source, is_linked, is_remote_login_enabled, is_rpc_out_enabled, is_data_access_enabled, modify_date) SELECT COALESCE(MAX(server_id), 0) + 1, "
                + Literal(server) + ", " + Literal(product) + ", " + Literal(provider) + ", " + Literal(dataSource) + ", 1, 0, 0, 1, " + Literal(Storage.Now()) + " FROM " + master + ".sys_servers", scope);
        }

        private void ServerOption(List<KeyValuePair<string, object>> arguments, Scope scope)
        {
            var server = Convert.ToString(Argument(arguments, 0, "@server"));
            var option = Convert.ToString(Argument(arguments, 1, "@optname")).ToLowerInvariant();
            var value = Argument(arguments, 2, "@optvalue");
            string column;
            switch (option)
            {
                case "rpc": column = "is_remote_login_enabled"; break;
                case "rpc out": column = "is_rpc_out_enabled"; break;
                case "data access": column = "is_data_access_enabled"; break;
                // Only rpc, rpc out and data access are kept. Other options that SQL Server
                // accepts, such as collation compatible or connect timeout, fail here with error
                // 15600.
                default: throw new SqlServerException(15600, "An invalid parameter or option was specified for procedure 'sys.sp_serveroption'.", 15, 1);
            }

            var text = Convert.ToString(value, CultureInfo.InvariantCulture).ToLowerInvariant();
            var enabled = text == "true" || text == "on" || text == "1";
            if (Run("UPDATE " + MasterSchema() + ".sys_servers SET " + column + " = " + (enabled ? "1" : "0") + " WHERE name = " + Literal(server), scope) == 0)
            {
                throw new SqlServerException(15015, string.Format("The server '{0}' does not exist. Use sp_helpserver to show available servers.", server), 16, 1);
            }
        }

        private static ResultSet FileExists(string path)
        {
            var result = new ResultSet();
            result.Columns.Add(new Column { Name = "File Exists", DeclaredType = "int" });
            result.Columns.Add(new Column { Name = "File is a Directory", DeclaredType = "int" });
            result.Columns.Add(new Column { Name = "Parent Directory Exists", DeclaredType = "int" });
            bool file = false, directory = false, parent = false;
            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    file = File.Exists(path);
                    directory = Directory.Exists(path);
                    var parentPath = Path.GetDirectoryName(Path.GetFullPath(path));
                    parent = parentPath != null && Directory.Exists(parentPath);
                }
                catch (Exception)
                {
                }
            }

            result.Rows.Add(new object[] { file ? 1 : 0, directory ? 1 : 0, parent ? 1 : 0 });
            return result;
        }

        private static ResultSet DirectoryTree(string path, int depth, int files)
        {
            var result = new ResultSet();
            result.Columns.Add(new Column { Name = "subdirectory", DeclaredType = "nvarchar(260)" });
            result.Columns.Add(new Column { Name = "depth", DeclaredType = "int" });
            if (files != 0)
            {
                result.Columns.Add(new Column { Name = "file", DeclaredType = "int" });
            }

            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
            {
                AddDirectory(result, path, 1, depth, files != 0);
            }

            return result;
        }

        private static void AddDirectory(ResultSet result, string path, int level, int depth, bool files)
        {
            string[] directories;
            try
            {
                directories = Directory.GetDirectories(path).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToArray();
            }
            catch (Exception)
            {
                return;
            }

            foreach (var directory in directories)
            {
                result.Rows.Add(files ? new object[] { Path.GetFileName(directory), level, 0 } : new object[] { Path.GetFileName(directory), level });
                if (depth == 0 || level < depth)
                {
                    AddDirectory(result, directory, level + 1, depth, files);
                }
            }

            if (files)
            {
                foreach (var file in Directory.GetFiles(path).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    result.Rows.Add(new object[] { Path.GetFileName(file), level, 1 });
                }
            }
        }

        private static ResultSet FixedDrives()
        {
            var result = new ResultSet();
            result.Columns.Add(new Column { Name = "drive", DeclaredType = "nvarchar(260)" });
            result.Columns.Add(new Column { Name = "MB free", DeclaredType = "int" });
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                    {
                        var name = drive.Name.Length >= 2 && drive.Name[1] == ':' ? drive.Name.Substring(0, 1) : drive.Name;
                        result.Rows.Add(new object[] { name, (int)Math.Min(int.MaxValue, drive.AvailableFreeSpace / (1024 * 1024)) });
                    }
                }
                catch (Exception)
                {
                }
            }

            return result;
        }
        #endregion

        #region Definitions
        private void Create(List<Token> tokens, Scope scope, List<Outcome> outcomes)
        {
            int i = 1;
            bool replace = tokens[0].IsWord("ALTER");
            if (tokens[i].IsWord("OR") && tokens[i + 1].IsWord("ALTER"))
            {
                replace = true;
                i += 2;
            }

            var kind = tokens[i].Text.ToUpperInvariant();
            if (kind == "DATABASE" && !replace)
            {
                storage.CreateDatabase(tokens[i + 1].Text);
                return;
            }

            if (kind == "TABLE" && !replace)
            {
                int nameEnd = NameEnd(tokens, i + 1);
                Run("CREATE TABLE " + Render(tokens, i + 1, nameEnd, scope) + " (" + Definitions(tokens, nameEnd + 1, Close(tokens, nameEnd), scope) + ")", scope);
                outcomes.Add(new Outcome());
                return;
            }

            if (kind == "TABLE" && tokens[0].IsWord("ALTER"))
            {
                AlterTable(tokens, scope, outcomes);
                return;
            }

            if (kind == "PROCEDURE" || kind == "PROC")
            {
                CreateProcedure(tokens, i + 1, replace, scope);
                return;
            }

            if (!replace && (kind == "INDEX" || kind == "UNIQUE" || kind == "CLUSTERED" || kind == "NONCLUSTERED" || kind == "VIEW"))
            {
                int end = tokens.Count;
                int with = FindWord(tokens, i, "WITH");
                if (kind != "VIEW" && with < end)
                {
                    end = with;
                }

                Run(Render(tokens, 0, end, scope), scope);
                return;
            }

            // ALTER DATABASE, CREATE FUNCTION, CREATE SCHEMA and other kinds not handled above
            // fail here with error 102, though SQL Server accepts them.
            throw new SqlServerException(102, string.Format("Incorrect syntax near '{0}'.", tokens[i].Text));
        }

        /// <summary>
        /// ALTER TABLE name ADD column, ... : SQLite cannot add a NOT NULL column without a default, so
        /// such a column is added as nullable, which SQL Server allows only while the table is empty.
        /// </summary>
        private void AlterTable(List<Token> tokens, Scope scope, List<Outcome> outcomes)
        {
            int nameEnd = NameEnd(tokens, 2);
            var table = Render(tokens, 2, nameEnd, scope);
            // Only ADD is handled here. ALTER COLUMN and DROP COLUMN, which SQL Server supports,
            // fail with error 102.
            if (!tokens[nameEnd].IsWord("ADD"))
            {
                throw new SqlServerException(102, string.Format("Incorrect syntax near '{0}'.", tokens[nameEnd].Text));
            }

            foreach (var item in Arguments(tokens, nameEnd + 1, tokens.Count))
            {
                var definition = Definitions(tokens, item.Key, item.Value, scope);
                if (Regex.IsMatch(definition, @"\bNOT\s+NULL\b", RegexOptions.IgnoreCase) && !Regex.IsMatch(definition, @"\bDEFAULT\b", RegexOptions.IgnoreCase))
                {
                    if (Scalar("SELECT 1 FROM " + table + " LIMIT 1", scope) != null)
                    {
                        throw new SqlServerException(4901, string.Format("ALTER TABLE only allows columns to be added that can contain nulls, or have a DEFAULT definition specified, or the column being added is an identity or timestamp column, or alternatively if none of the previous conditions are satisfied the table must be empty to allow addition of this column. Column '{0}' cannot be added to non-empty table '{1}' because it does not satisfy these conditions.", tokens[item.Key].Text, tokens[nameEnd - 1].Text), 16, 1);
                    }

                    // The column stays nullable afterwards, so later inserts of NULL into it
                    // succeed here, where SQL Server rejects them.
                    definition = Regex.Replace(definition, @"\bNOT\s+NULL\b", "", RegexOptions.IgnoreCase);
                }

                Run("ALTER TABLE " + table + " ADD COLUMN " + definition, scope);
            }

            outcomes.Add(new Outcome());
        }

        private void CreateProcedure(List<Token> tokens, int i, bool replace, Scope scope)
        {
            int nameEnd = NameEnd(tokens, i);
            var name = tokens[nameEnd - 1].Text;
            int body = nameEnd;
            int depth = 0;
            while (body < tokens.Count && !(depth == 0 && tokens[body].IsWord("AS") && tokens[body - 1].Kind != TokenKind.Variable))
            {
                depth += tokens[body].IsSymbol("(") ? 1 : tokens[body].IsSymbol(")") ? -1 : 0;
                body++;
            }

            int start = nameEnd;
            int end = FindWord(tokens, nameEnd, "WITH") < body ? FindWord(tokens, nameEnd, "WITH") : body;
            if (start < end && tokens[start].IsSymbol("("))
            {
                start++;
                end = Close(tokens, start - 1);
            }

            var parameters = new StringBuilder();
            foreach (var argument in Arguments(tokens, start, end))
            {
                int j = argument.Key + 1;
                if (tokens[j].IsWord("AS"))
                {
                    j++;
                }

                int typeEnd = j;
                while (typeEnd < argument.Value && !tokens[typeEnd].IsSymbol("=") && !tokens[typeEnd].IsWord("OUTPUT") && !tokens[typeEnd].IsWord("OUT") && !tokens[typeEnd].IsWord("READONLY"))
                {
                    typeEnd++;
                }

                var defaultValue = typeEnd < argument.Value && tokens[typeEnd].IsSymbol("=") ? scope.Source.Substring(tokens[typeEnd + 1].Position, tokens[argument.Value - 1].End - tokens[typeEnd + 1].Position) : "";
                if (Regex.IsMatch(defaultValue, @"\s+(OUTPUT|OUT|READONLY)$", RegexOptions.IgnoreCase))
                {
                    defaultValue = Regex.Replace(defaultValue, @"\s+(OUTPUT|OUT|READONLY)$", "", RegexOptions.IgnoreCase);
                }

                parameters.Append(tokens[argument.Key].Text).Append('\t').Append(Text(tokens, j, typeEnd)).Append('\t').Append(defaultValue).Append('\n');
            }

            // The body is stored as text and is not parsed until a call, so its syntax errors
            // surface only when it runs. SQL Server reports them at CREATE.
            var definition = body + 1 < tokens.Count ? scope.Source.Substring(tokens[body + 1].Position) : "";
            using (var command = new SqliteCommand((replace ? "INSERT OR REPLACE" : "INSERT") + " INTO main.sys_procedures (name, parameters, definition, create_date) VALUES (@name, @parameters, @definition, @date)", connection))
            {
                command.Parameters.AddWithValue("@name", name);
                command.Parameters.AddWithValue("@parameters", parameters.ToString());
                command.Parameters.AddWithValue("@definition", definition);
                command.Parameters.AddWithValue("@date", Storage.Now());
                try
                {
                    command.ExecuteNonQuery();
                }
                catch (SqliteException)
                {
                    throw new SqlServerException(2714, string.Format("There is already an object named '{0}' in the database.", name), 16, 3);
                }
            }
        }

        private void Drop(List<Token> tokens, Scope scope, List<Outcome> outcomes)
        {
            int i = 2;
            bool ifExists = tokens.Count > 3 && tokens[2].IsWord("IF") && tokens[3].IsWord("EXISTS");
            if (ifExists)
            {
                i = 4;
            }

            var kind = tokens[1].Text.ToUpperInvariant();
            foreach (var item in Arguments(tokens, i, tokens.Count))
            {
                var name = tokens[item.Value - 1].Text;
                if (kind == "DATABASE")
                {
                    if (string.Equals(storage.DatabaseName(name), session.Database, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new SqlServerException(3702, string.Format("Cannot drop database \"{0}\" because it is currently in use.", name), 16, 4);
                    }

                    if (!ifExists || storage.DatabaseName(name) != null)
                    {
                        storage.DropDatabase(name);
                    }
                }
                else if (kind == "PROCEDURE" || kind == "PROC")
                {
                    using (var command = new SqliteCommand("DELETE FROM main.sys_procedures WHERE name = @name", connection))
                    {
                        command.Parameters.AddWithValue("@name", name);
                        if (command.ExecuteNonQuery() == 0 && !ifExists)
                        {
                            throw new SqlServerException(3701, string.Format("Cannot drop the procedure '{0}', because it does not exist or you do not have permission.", name), 11, 5);
                        }
                    }
                }
                else
                {
                    try
                    {
                        Run("DROP " + kind + (ifExists ? " IF EXISTS " : " ") + Render(tokens, item.Key, item.Value, scope), scope);
                    }
                    catch (SqliteException)
                    {
                        throw new SqlServerException(3701, string.Format("Cannot drop the {0} '{1}', because it does not exist or you do not have permission.", kind.ToLowerInvariant(), name), 11, 5);
                    }
                }
            }
        }

        /// <summary>
        /// Column and constraint definitions of CREATE TABLE / DECLARE ... TABLE in SQLite form. An
        /// IDENTITY column becomes INTEGER PRIMARY KEY AUTOINCREMENT; text columns compare case-insensitively.
        /// </summary>
        private string Definitions(List<Token> tokens, int start, int end, Scope scope)
        {
            var items = Arguments(tokens, start, end);
            bool identity = items.Any(a => FindWord(tokens, a.Key, "IDENTITY") < a.Value);
            var result = new List<string>();
            foreach (var item in items)
            {
                var first = tokens[item.Key];
                bool constraint = first.IsWord("CONSTRAINT") || first.IsWord("PRIMARY") || first.IsWord("UNIQUE") || first.IsWord("FOREIGN") || first.IsWord("CHECK") || first.IsWord("INDEX");
                var kept = new List<Token>();
                for (int j = item.Key; j < item.Value; j++)
                {
                    var token = tokens[j];
                    if (token.IsWord("WITH") && j + 1 < item.Value && tokens[j + 1].IsSymbol("("))
                    {
                        j = Close(tokens, j + 1);
                    }
                    else if ((token.IsWord("ON") && j + 1 < item.Value && !tokens[j + 1].IsWord("DELETE") && !tokens[j + 1].IsWord("UPDATE")) || token.IsWord("COLLATE") || token.IsWord("TEXTIMAGE_ON"))
                    {
                        j++;
                    }
                    else if (token.IsWord("IDENTITY"))
                    {
                        if (j + 1 < item.Value && tokens[j + 1].IsSymbol("("))
                        {
                            // The seed and increment are dropped, so values here start at 1 and
                            // step by 1 whatever IDENTITY(seed, increment) says.
                            j = Close(tokens, j + 1);
                        }
                    }
                    else if (identity && token.IsWord("PRIMARY") && j + 1 < item.Value && tokens[j + 1].IsWord("KEY"))
                    {
                        j++;
                        if (constraint)
                        {
                            kept = null;
                            break;
                        }

                        if (kept.Count >= 2 && kept[kept.Count - 2].IsWord("CONSTRAINT"))
                        {
                            kept.RemoveRange(kept.Count - 2, 2);
                        }
                    }
                    else if (!token.IsWord("ROWGUIDCOL") && !token.IsWord("SPARSE"))
                    {
                        kept.Add(token);
                    }
                }

                if (kept == null || (first.IsWord("INDEX")))
                {
                    continue;
                }

                if (kept.Count > 0 && kept[0].IsWord("CONSTRAINT") && kept.Count == 2)
                {
                    continue;
                }

                if (constraint)
                {
                    result.Add(Render(kept, 0, kept.Count, scope));
                    continue;
                }

                int typeEnd = 2;
                if (kept.Count > 2 && kept[2].IsSymbol("("))
                {
                    typeEnd = Close(kept, 2) + 1;
                }

                // SQLite does not enforce the length, so text longer than nvarchar(n) is stored
                // whole here, while SQL Server rejects it with a truncation error.
                var type = Text(kept, 1, Math.Min(typeEnd, kept.Count)).Replace("(max)", "(-1)").Replace("(MAX)", "(-1)");
                var baseType = type.ToLowerInvariant().Split('(')[0];
                if (baseType == "sysname")
                {
                    type = "nvarchar(128)";
                }

                bool text = baseType.Contains("char") || baseType.Contains("text") || baseType == "sysname" || baseType == "uniqueidentifier" || baseType == "xml";
                bool isIdentity = FindWord(tokens, item.Key, "IDENTITY") < item.Value;
                // Declared collations are dropped and every text column uses NOCASE, which folds
                // only ASCII letters. In SQL Server the column's collation decides, and it may be
                // case-sensitive.
                var column = Quote(kept[0].Text) + " " + (isIdentity ? "INTEGER PRIMARY KEY AUTOINCREMENT" : type + (text ? " COLLATE NOCASE" : ""));
                result.Add(column + " " + Render(kept, Math.Min(typeEnd, kept.Count), kept.Count, scope));
            }

            return string.Join(", ", result);
        }
        #endregion

        #region Rendering
        /// <summary>
        /// T-SQL tokens as SQLite text: [names] quoted, dbo dropped, three-part names on attached
        /// databases, sys views on the catalog of master, T-SQL functions on their SQLite forms.
        /// </summary>
        private string Render(List<Token> tokens, int start, int end, Scope scope)
        {
            var text = new StringBuilder();
            string limit = null;
            for (int i = start; i < end; i++)
            {
                var token = tokens[i];
                var next = i + 1 < end ? tokens[i + 1] : null;
                if (token.Kind == TokenKind.Variable)
                {
                    var name = token.Text.ToLowerInvariant();
                    string table;
                    if (name == "@@identity")
                    {
                        // @@IDENTITY is read as the current scope's identity here. In SQL Server
                        // it is the last identity made anywhere in the session, including by a
                        // trigger or a called procedure.
                        text.Append(" @__scope_identity");
                    }
                    else if (name == "@@rowcount")
                    {
                        text.Append(" @__rowcount");
                    }
                    else if (scope.Tables.TryGetValue(name, out table))
                    {
                        text.Append(" temp.\"" + table + "\"");
                    }
                    else
                    {
                        Lookup(scope, name);
                        text.Append(" " + name);
                    }

                    continue;
                }

                if (token.IsName && !(i > start && tokens[i - 1].IsSymbol(".")) && next != null && next.IsSymbol("."))
                {
                    var parts = new List<Token> { token };
                    int j = i + 1;
                    while (j < end && tokens[j].IsSymbol("."))
                    {
                        if (j + 1 < end && tokens[j + 1].IsSymbol("."))
                        {
                            parts.Add(null);
                            j++;
                        }
                        else if (j + 1 < end && (tokens[j + 1].IsName || tokens[j + 1].IsSymbol("*")))
                        {
                            parts.Add(tokens[j + 1]);
                            j += 2;
                        }
                        else
                        {
                            break;
                        }
                    }

                    text.Append(" " + Name(parts));
                    i = j - 1;
                    continue;
                }

                switch (token.Kind)
                {
                    case TokenKind.Quoted:
                        text.Append(" " + Quote(token.Text));
                        continue;
                    case TokenKind.String:
                        text.Append(" " + Literal(token.Text));
                        continue;
                    case TokenKind.Number:
                    case TokenKind.Symbol:
                        text.Append(" " + token.Text);
                        continue;
                }

                bool call = next != null && next.IsSymbol("(");
                bool emptyCall = call && i + 2 < end && tokens[i + 2].IsSymbol(")");
                switch (token.Text.ToUpperInvariant())
                {
                    case "SYSUTCDATETIME":
                    case "GETUTCDATE":
                        text.Append(" strftime('%Y-%m-%d %H:%M:%f', 'now')");
                        i += emptyCall ? 2 : 0;
                        continue;
                    case "GETDATE":
                    case "SYSDATETIME":
                    case "CURRENT_TIMESTAMP":
                        text.Append(" strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')");
                        i += emptyCall ? 2 : 0;
                        continue;
                    case "SYSTEM_USER":
                    case "SUSER_SNAME":
                    case "SUSER_NAME":
                    case "ORIGINAL_LOGIN":
                        text.Append(" @__system_user");
                        i += emptyCall ? 2 : 0;
                        continue;
                    case "SCOPE_IDENTITY":
                        text.Append(" @__scope_identity");
                        i += emptyCall ? 2 : 0;
                        continue;
                    case "DB_NAME":
                        if (emptyCall)
                        {
                            text.Append(" @__db_name");
                            i += 2;
                            continue;
                        }

                        break;
                    case "ISNULL":
                        text.Append(" ifnull");
                        continue;
                    case "LEN":
                        // SQLite's length counts trailing spaces, which SQL Server's LEN leaves
                        // out, so LEN('ab  ') is 4 here and 2 in SQL Server.
                        text.Append(" length");
                        continue;
                    case "SERVERPROPERTY":
                        if (call)
                        {
                            int close = Close(tokens, i + 1);
                            text.Append(" (SELECT value FROM " + MasterSchema() + ".sys_server_properties WHERE name = (" + Render(tokens, i + 2, close, scope) + "))");
                            i = close;
                            continue;
                        }

                        break;
                    case "MAX":
                        if (i > start && tokens[i - 1].IsSymbol("(") && next != null && next.IsSymbol(")"))
                        {
                            text.Append(" -1");
                            continue;
                        }

                        break;
                    case "COLLATE":
                        text.Append(" COLLATE NOCASE");
                        i++;
                        continue;
                    case "CLUSTERED":
                    case "NONCLUSTERED":
                        continue;
                    case "TOP":
                        if (next != null && next.IsSymbol("("))
                        {
                            int close = Close(tokens, i + 1);
                            limit = Render(tokens, i + 2, close, scope);
                            i = close;
                        }
                        else
                        {
                            limit = next.Text;
                            i++;
                        }

                        continue;
                }

                text.Append(" " + token.Text);
            }

            if (limit != null)
            {
                // The LIMIT applies to the whole rendered statement, so a TOP inside a subquery
                // limits the outer query here. TOP PERCENT and WITH TIES are not read.
                text.Append(" LIMIT " + limit);
            }

            return text.ToString();
        }

        private string Name(List<Token> parts)
        {
            Func<int, bool> isDbo = n => parts[n] == null || string.Equals(parts[n].Text, "dbo", StringComparison.OrdinalIgnoreCase);
            Func<int, bool> isSys = n => parts[n] != null && string.Equals(parts[n].Text, "sys", StringComparison.OrdinalIgnoreCase);
            Func<int, string> part = n => parts[n].IsSymbol("*") ? "*" : Quote(parts[n].Text);
            var full = string.Join(".", parts.Select(p => p == null ? "" : p.Text));
            switch (parts.Count)
            {
                case 2:
                    if (isSys(0))
                    {
                        return SystemView(parts[1].Text, session.Database, full);
                    }

                    if (string.Equals(parts[0].Text, "INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))
                    {
                        return InformationSchema(parts[1].Text, full);
                    }

                    return isDbo(0) ? part(1) : part(0) + "." + part(1);
                case 3:
                    if (isSys(1))
                    {
                        return SystemView(parts[2].Text, parts[0].Text, full);
                    }

                    if (isDbo(1))
                    {
                        return Schema(parts[0].Text, full) + "." + part(2);
                    }

                    return isDbo(0) ? part(1) + "." + part(2) : part(0) + "." + part(1) + "." + part(2);
                case 4:
                    return Schema(parts[0].Text, full) + "." + part(2) + "." + part(3);
                default:
                    return string.Join(".", parts.Select((p, n) => part(n)));
            }
        }

        private string SystemView(string view, string database, string full)
        {
            var schema = Schema(database, full);
            switch (view.ToLowerInvariant())
            {
                case "databases":
                case "servers":
                    return MasterSchema() + ".sys_" + view.ToLowerInvariant();
                case "tables":
                    // create_date is always NULL, and only name and create_date are returned. SQL
                    // Server's sys.tables has many more columns and a real creation time.
                    return "(SELECT name, create_date FROM (SELECT name, NULL AS create_date FROM " + schema + ".sqlite_master WHERE type = 'table' AND name NOT LIKE 'sys!_%' ESCAPE '!' AND name NOT LIKE 'sqlite!_%' ESCAPE '!'))";
                case "procedures":
                    return "(SELECT name, create_date FROM " + schema + ".sys_procedures)";
                default:
                    // Only databases, servers, tables and procedures exist here. Other SQL Server
                    // catalog views, such as sys.columns, sys.objects or sys.schemas, give error
                    // 208.
                    throw new SqlServerException(208, string.Format("Invalid object name '{0}'.", full), 16, 1);
            }
        }

        private static string InformationSchema(string view, string full)
        {
            const string tables = "FROM main.sqlite_master m WHERE m.type = 'table' AND m.name NOT LIKE 'sys!_%' ESCAPE '!' AND m.name NOT LIKE 'sqlite!_%' ESCAPE '!'";
            switch (view.ToUpperInvariant())
            {
                case "TABLES":
                    return "(SELECT 'dbo' AS TABLE_SCHEMA, m.name COLLATE NOCASE AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE " + tables + ")";
                case "COLUMNS":
                    // TABLE_SCHEMA is always dbo here, and DATA_TYPE holds the whole declared
                    // type, such as nvarchar(50), or INTEGER for an identity column. SQL Server
                    // gives the bare type name.
                    return "(SELECT 'dbo' AS TABLE_SCHEMA, m.name COLLATE NOCASE AS TABLE_NAME, p.name COLLATE NOCASE AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, p.type AS DATA_TYPE, CASE WHEN p.\"notnull\" THEN 'NO' ELSE 'YES' END AS IS_NULLABLE FROM main.sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' AND m.name NOT LIKE 'sys!_%' ESCAPE '!' AND m.name NOT LIKE 'sqlite!_%' ESCAPE '!')";
                default:
                    throw new SqlServerException(208, string.Format("Invalid object name '{0}'.", full), 16, 1);
            }
        }

        private string MasterSchema()
        {
            return Schema("master", "master");
        }

        /// <summary>
        /// The SQLite schema of a database: main for the current one, an attached file otherwise.
        /// </summary>
        private string Schema(string database, string full)
        {
            if (string.Equals(database, session.Database, StringComparison.OrdinalIgnoreCase))
            {
                return "main";
            }

            var name = storage.DatabaseName(database);
            if (name == null)
            {
                throw new SqlServerException(208, string.Format("Invalid object name '{0}'.", full), 16, 1);
            }

            if (!attached.Contains(name))
            {
                using (var command = new SqliteCommand("ATTACH DATABASE @file AS " + Quote(name.ToLowerInvariant()), connection))
                {
                    command.Parameters.AddWithValue("@file", storage.FileOf(name));
                    command.ExecuteNonQuery();
                }

                attached.Add(name);
            }

            return Quote(name.ToLowerInvariant());
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static string Literal(string value)
        {
            return value == null ? "NULL" : "'" + value.Replace("'", "''") + "'";
        }

        private static string Text(List<Token> tokens, int start, int end)
        {
            var text = new StringBuilder();
            for (int i = start; i < end; i++)
            {
                text.Append(tokens[i].Text);
            }

            return text.ToString();
        }

        private static int Close(List<Token> tokens, int open)
        {
            int depth = 0;
            for (int i = open; i < tokens.Count; i++)
            {
                depth += tokens[i].IsSymbol("(") ? 1 : tokens[i].IsSymbol(")") ? -1 : 0;
                if (depth == 0)
                {
                    return i;
                }
            }

            throw new SqlServerException(102, "Incorrect syntax near ')'.", 15, 1);
        }

        private static int NameEnd(List<Token> tokens, int start)
        {
            int i = start;
            while (i < tokens.Count && (tokens[i].IsName || tokens[i].Kind == TokenKind.Variable || tokens[i].IsSymbol(".")))
            {
                i++;
                if (i < tokens.Count && !tokens[i].IsSymbol(".") && !tokens[i - 1].IsSymbol("."))
                {
                    break;
                }
            }

            return i;
        }

        private static int FindWord(List<Token> tokens, int start, string word)
        {
            int depth = 0;
            for (int i = start; i < tokens.Count; i++)
            {
                depth += tokens[i].IsSymbol("(") ? 1 : tokens[i].IsSymbol(")") ? -1 : 0;
                if (depth == 0 && tokens[i].IsWord(word))
                {
                    return i;
                }
            }

            return tokens.Count;
        }

        private static int NextComma(List<Token> tokens, int start, int end)
        {
            int depth = 0;
            for (int i = start; i < end; i++)
            {
                depth += tokens[i].IsSymbol("(") ? 1 : tokens[i].IsSymbol(")") ? -1 : 0;
                if (depth == 0 && tokens[i].IsSymbol(","))
                {
                    return i;
                }
            }

            return end;
        }

        /// <summary>
        /// The comma-separated items of a range as (start, end) pairs.
        /// </summary>
        private static List<KeyValuePair<int, int>> Arguments(List<Token> tokens, int start, int end)
        {
            var items = new List<KeyValuePair<int, int>>();
            while (start < end)
            {
                int comma = NextComma(tokens, start, end);
                items.Add(new KeyValuePair<int, int>(start, comma));
                start = comma + 1;
            }

            return items;
        }

        /// <summary>
        /// SQLite's error as SQL Server words it.
        /// </summary>
        private SqlServerException Translate(SqliteException ex)
        {
            var message = ex.Message;
            Match match;
            if ((match = Regex.Match(message, @"no such table: (?:\w+\.)?(\S+)")).Success)
            {
                return new SqlServerException(208, string.Format("Invalid object name '{0}'.", match.Groups[1].Value), 16, 1);
            }

            if ((match = Regex.Match(message, @"no such column: (?:\S+\.)?(\S+)")).Success)
            {
                return new SqlServerException(207, string.Format("Invalid column name '{0}'.", match.Groups[1].Value), 16, 1);
            }

            if ((match = Regex.Match(message, @"table (?:\S+\.)?""?([^"" ]+)""? already exists")).Success)
            {
                return new SqlServerException(2714, string.Format("There is already an object named '{0}' in the database.", match.Groups[1].Value), 16, 6);
            }

            if ((match = Regex.Match(message, @"UNIQUE constraint failed: (\w+)\.")).Success)
            {
                // Every unique failure is reported as a primary key violation with an assumed PK_
                // name. SQL Server names the real constraint and uses 2601 for a unique index.
                return new SqlServerException(2627, string.Format("Violation of PRIMARY KEY constraint 'PK_{0}'. Cannot insert duplicate key in object 'dbo.{0}'.", match.Groups[1].Value), 14, 1);
            }

            if ((match = Regex.Match(message, @"NOT NULL constraint failed: (\w+)\.(\w+)")).Success)
            {
                return new SqlServerException(515, string.Format("Cannot insert the value NULL into column '{0}', table '{1}.dbo.{2}'; column does not allow nulls. INSERT fails.", match.Groups[2].Value, session.Database, match.Groups[1].Value), 16, 2);
            }

            if ((match = Regex.Match(message, @"no such function: (\w+)")).Success)
            {
                return new SqlServerException(195, string.Format("'{0}' is not a recognized built-in function name.", match.Groups[1].Value), 15, 10);
            }

            if ((match = Regex.Match(message, @"near ""([^""]*)"": syntax error")).Success)
            {
                return new SqlServerException(102, string.Format("Incorrect syntax near '{0}'.", match.Groups[1].Value), 15, 1);
            }

            return new SqlServerException(50000, message.Replace("\r", " ").Replace("\n", " "), 16, 1);
        }
        #endregion
    }
}
