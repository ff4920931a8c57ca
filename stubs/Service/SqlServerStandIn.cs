// Stand-in for SQL Server: Entity Framework 6 runs the access-control database on SQLite
// (System.Data.SQLite). SqliteDbConfiguration, registered in App.config, gives EF6 the SQLite
// provider under Mono, creates a missing database file from the shipped schema (DNAFusion.sql
// beside the program, then the script that DNAFUSION_SEED names, if any), and adds TSqlInterceptor,
// which lets SQLite run the T-SQL that the service sends as it is written.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Infrastructure.Interception;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace SqlServerStandIn
{
    public class SqliteDbConfiguration : DbConfiguration
    {
        [ThreadStatic]
        private static bool _creating;

        public SqliteDbConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", new ProviderServices((DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices))));
            SetProviderFactoryResolver(new FactoryResolver());
            AddInterceptor(new TSqlInterceptor());
            SQLiteConnection.Changed += CreateMissingDatabase;
        }

        /// <summary>
        /// A database file that is missing is created here from DNAFusion.sql and then the
        /// DNAFUSION_SEED script when a connection opens, unlike SQL Server, where opening a
        /// connection to a database that does not exist fails.
        /// </summary>
        private static void CreateMissingDatabase(object sender, ConnectionEventArgs e)
        {
            if (e.EventType != SQLiteConnectionEventType.Opening || _creating || !(sender is SQLiteConnection connection))
                return;
            var dataSource = new SQLiteConnectionStringBuilder(connection.ConnectionString).DataSource;
            if (dataSource.StartsWith("|DataDirectory|", StringComparison.OrdinalIgnoreCase))
            {
                var dataDirectory = AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? AppDomain.CurrentDomain.BaseDirectory;
                dataSource = Path.Combine(dataDirectory, dataSource.Substring("|DataDirectory|".Length).TrimStart('/', '\\'));
            }
            if (File.Exists(dataSource))
                return;

            var scripts = new List<string> { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DNAFusion.sql") };
            var seed = Environment.GetEnvironmentVariable("DNAFUSION_SEED");
            if (!string.IsNullOrEmpty(seed))
                scripts.Add(seed);
            _creating = true;
            try
            {
                using (var create = new SQLiteConnection($"Data Source={dataSource}"))
                {
                    create.Open();
                    foreach (var script in scripts)
                    {
                        using (var command = new SQLiteCommand(File.ReadAllText(script), create))
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
            finally
            {
                _creating = false;
            }
        }

        /// <summary>
        /// SQLite's provider services, with a manifest that also knows "numeric", SQL Server's other
        /// name for decimal, which the model names in [Column(TypeName)].
        /// </summary>
        private class ProviderServices : DbProviderServices
        {
            private readonly DbProviderServices _sqlite;

            public ProviderServices(DbProviderServices sqlite)
            {
                _sqlite = sqlite;
            }

            protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree) =>
                _sqlite.CreateCommandDefinition(((Manifest)providerManifest).Sqlite, commandTree);

            protected override string GetDbProviderManifestToken(DbConnection connection) => _sqlite.GetProviderManifestToken(connection);

            protected override DbProviderManifest GetDbProviderManifest(string manifestToken) => new Manifest(_sqlite.GetProviderManifest(manifestToken));
        }

        private class Manifest : DbXmlEnabledProviderManifest
        {
            public readonly DbProviderManifest Sqlite;

            public Manifest(DbProviderManifest sqlite)
                : base(WithNumeric(sqlite))
            {
                Sqlite = sqlite;
            }

            private static XmlReader WithNumeric(DbProviderManifest sqlite)
            {
                var manifest = XDocument.Load(sqlite.GetType().Assembly.GetManifestResourceStream("System.Data.SQLite.SQLiteProviderServices.ProviderManifest.xml"));
                var decimalType = manifest.Descendants().First(e => e.Name.LocalName == "Type" && (string)e.Attribute("Name") == "decimal");
                var numericType = new XElement(decimalType);
                numericType.SetAttributeValue("Name", "numeric");
                decimalType.AddAfterSelf(numericType);
                return manifest.CreateReader();
            }

            public override TypeUsage GetEdmType(TypeUsage storeType)
            {
                if (storeType.EdmType.Name != "numeric")
                    return Sqlite.GetEdmType(storeType);
                var edmDecimal = PrimitiveType.GetEdmPrimitiveType(PrimitiveTypeKind.Decimal);
                return storeType.Facets.TryGetValue("Precision", false, out var precision) && precision.Value is byte p
                    && storeType.Facets.TryGetValue("Scale", false, out var scale) && scale.Value is byte s
                    ? TypeUsage.CreateDecimalTypeUsage(edmDecimal, p, s)
                    : TypeUsage.CreateDecimalTypeUsage(edmDecimal);
            }

            public override TypeUsage GetStoreType(TypeUsage edmType) => Sqlite.GetStoreType(edmType);

            protected override XmlReader GetDbInformation(string informationType) => Sqlite.GetInformation(informationType);
        }

        private class FactoryResolver : IDbProviderFactoryResolver
        {
            public DbProviderFactory ResolveProviderFactory(DbConnection connection)
            {
                if (connection is SQLiteConnection)
                    return SQLiteFactory.Instance;
                if (connection is EntityConnection)
                    return EntityProviderFactory.Instance;
                return DbProviderFactories.GetFactory(connection);
            }
        }
    }

    /// <summary>
    /// Rewrites T-SQL for SQLite before it runs: N'..' literals, dbo qualifiers, DateDiff(dd, a, b),
    /// dbo.sysobjects with OBJECT_ID and OBJECTPROPERTY(id, N'IsUserTable'), and
    /// INFORMATION_SCHEMA.COLUMNS, all answered from the database itself. A script of
    /// IF [NOT] EXISTS (...) statements, with BEGIN ... END and ELSE, is run one condition at a time.
    /// Integer columns that SQLite computes, which it reads as Int64, are handed on as Int32.
    /// </summary>
    public class TSqlInterceptor : IDbCommandInterceptor
    {
        /// <summary>
        /// Some rewrites differ from SQL Server. OBJECT_ID gives back the table's name as a string,
        /// and sysobjects here has only an id column that holds names, where in SQL Server both are
        /// integer object ids. INFORMATION_SCHEMA.COLUMNS here has only TABLE_NAME and COLUMN_NAME.
        /// DateDiff is rewritten only when both dates are written without commas or parentheses;
        /// any other DateDiff is left as written, and SQLite does not know it.
        /// </summary>
        private static readonly (string Pattern, string Replacement)[] Rewrites =
        {
            (@"\bN'", "'"),
            (@"(\[dbo\]|\bdbo)\.", ""),
            (@"\bOBJECT_ID\(\s*'\[?(.*?)\]?'\s*\)", "'$1'"),
            (@"\bOBJECTPROPERTY\(\s*(\w+)\s*,\s*'IsUserTable'\s*\)", "(SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $1)"),
            (@"\bsysobjects\b", "(SELECT name AS id FROM sqlite_master)"),
            (@"\bINFORMATION_SCHEMA\.COLUMNS\b", "(SELECT m.name AS TABLE_NAME, c.name AS COLUMN_NAME FROM sqlite_master AS m, pragma_table_info(m.name) AS c WHERE m.type = 'table')"),
            (@"\bDateDiff\(\s*dd\s*,\s*([^,()]+?)\s*,\s*([^,()]+?)\s*\)", "CAST(julianday(date($2)) - julianday(date($1)) AS INTEGER)"),
        };

        public static string Translate(string sql)
        {
            foreach (var (pattern, replacement) in Rewrites)
                sql = Regex.Replace(sql, pattern, replacement, RegexOptions.IgnoreCase);
            return sql;
        }

        private static bool IsConditional(string sql) => Regex.IsMatch(sql, @"^\s*IF\b", RegexOptions.IgnoreCase);

        public void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
        {
            command.CommandText = Translate(command.CommandText);
            if (!IsConditional(command.CommandText))
                return;
            var rows = 0;
            // Script tests every condition of the batch before any chosen statement runs. A
            // condition therefore does not see the changes made by statements before it, unlike
            // SQL Server, which runs a batch in order. For example, IF NOT EXISTS (table) CREATE
            // followed by IF EXISTS (table) INSERT skips the INSERT on a new database.
            foreach (var statement in new Script(command).Chosen)
            {
                using (var run = Command(command, statement))
                {
                    rows += run.ExecuteNonQuery();
                }
            }
            interceptionContext.Result = rows;
        }

        public void ReaderExecuting(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)
        {
            command.CommandText = Translate(command.CommandText);
            // A reader command gets the chosen statements joined into one text. Its conditions are
            // still all tested first, as for a non-query.
            if (IsConditional(command.CommandText))
                command.CommandText = string.Join(";\n", new Script(command).Chosen);
        }

        public void ReaderExecuted(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)
        {
            var reader = interceptionContext.Result;
            if (reader == null || interceptionContext.Exception != null)
                return;
            var computed = Enumerable.Range(0, reader.FieldCount)
                .Where(i => reader.GetFieldType(i) == typeof(long) && string.IsNullOrEmpty(reader.GetDataTypeName(i)))
                .ToList();
            if (computed.Count == 0)
                return;

            var table = new DataTable();
            for (var i = 0; i < reader.FieldCount; i++)
                table.Columns.Add(reader.GetName(i), computed.Contains(i) ? typeof(int) : reader.GetFieldType(i));
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                foreach (var i in computed.Where(i => values[i] is long))
                    values[i] = (int)(long)values[i];
                table.Rows.Add(values);
            }
            reader.Dispose();
            interceptionContext.Result = table.CreateDataReader();
        }

        public void ScalarExecuting(DbCommand command, DbCommandInterceptionContext<object> interceptionContext)
        {
            command.CommandText = Translate(command.CommandText);
        }

        public void NonQueryExecuted(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
        {
        }

        public void ScalarExecuted(DbCommand command, DbCommandInterceptionContext<object> interceptionContext)
        {
        }

        private static DbCommand Command(DbCommand command, string sql)
        {
            var run = command.Connection.CreateCommand();
            run.Transaction = command.Transaction;
            run.CommandText = sql;
            return run;
        }

        /// <summary>
        /// Walks a script of IF [NOT] EXISTS (query) statement [ELSE statement], BEGIN ... END blocks
        /// and plain statements, testing each condition as it comes, and keeps the statements that
        /// are to run, in order.
        /// </summary>
        private class Script
        {
            private static readonly string[] Keywords = { "IF", "ELSE", "BEGIN", "END" };
            private readonly DbCommand _command;
            private readonly string _sql;
            private int _pos;

            public readonly List<string> Chosen = new List<string>();

            public Script(DbCommand command)
            {
                _command = command;
                _sql = command.CommandText;
                while (SkipSpace() < _sql.Length)
                    Statement(true);
            }

            private int SkipSpace()
            {
                while (_pos < _sql.Length && char.IsWhiteSpace(_sql[_pos]))
                    _pos++;
                return _pos;
            }

            private string WordAt(int pos)
            {
                var end = pos;
                while (end < _sql.Length && (char.IsLetterOrDigit(_sql[end]) || _sql[end] == '_'))
                    end++;
                return _sql.Substring(pos, end - pos).ToUpperInvariant();
            }

            private string Keyword()
            {
                var word = WordAt(SkipSpace());
                return Keywords.Contains(word) ? word : null;
            }

            private void Statement(bool run)
            {
                var keyword = Keyword();
                if (keyword == "IF")
                {
                    _pos += 2;
                    var not = Regex.Match(_sql.Substring(_pos), @"^\s*(NOT\s+)?EXISTS\s*", RegexOptions.IgnoreCase);
                    _pos += not.Length;
                    var start = _pos;
                    SkipText(true);
                    var holds = run && Exists(_sql.Substring(start, _pos - start)) != not.Groups[1].Success;
                    Statement(holds);
                    if (Keyword() == "ELSE")
                    {
                        _pos += 4;
                        Statement(run && !holds);
                    }
                }
                else if (keyword == "BEGIN")
                {
                    _pos += 5;
                    while (SkipSpace() < _sql.Length && Keyword() != "END")
                        Statement(run);
                    _pos += 3;
                }
                else
                {
                    var start = _pos;
                    SkipText(false);
                    var text = _sql.Substring(start, _pos - start).Trim();
                    if (text.Length == 0)
                        _pos += keyword?.Length ?? 1;
                    else if (run)
                        Chosen.Add(text);
                }
            }

            /// <summary>
            /// Moves past one parenthesised group (group) or up to the next keyword outside quotes,
            /// brackets, parentheses and CASE ... END.
            /// </summary>
            private void SkipText(bool group)
            {
                int depth = 0, cases = 0;
                for (; _pos < _sql.Length; _pos++)
                {
                    var ch = _sql[_pos];
                    if (ch == '\'' || ch == '[')
                    {
                        var close = ch == '[' ? ']' : '\'';
                        _pos = _sql.IndexOf(close, _pos + 1);
                        if (_pos < 0)
                            _pos = _sql.Length;
                    }
                    else if (ch == '(')
                        depth++;
                    else if (ch == ')' && --depth == 0 && group)
                    {
                        _pos++;
                        return;
                    }
                    else if (depth == 0 && !group && char.IsLetter(ch) && (_pos == 0 || !char.IsLetterOrDigit(_sql[_pos - 1]) && _sql[_pos - 1] != '_'))
                    {
                        var word = WordAt(_pos);
                        if (word == "CASE")
                            cases++;
                        else if (word == "END" && cases > 0)
                            cases--;
                        else if (Keywords.Contains(word))
                            return;
                        _pos += word.Length - 1;
                    }
                }
            }

            private bool Exists(string query)
            {
                using (var run = Command(_command, "SELECT EXISTS " + query))
                {
                    return Convert.ToInt64(run.ExecuteScalar()) == 1;
                }
            }
        }
    }
}
