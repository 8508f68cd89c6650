// Stand-in for SQL Server: no SQL Server can be had here, so the T-SQL functions that the service
// uses and SQLite lacks are registered as SQLite functions. Dates travel as text.
using System;
using System.Globalization;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServer
{
    static class SqlFunctions
    {
        static readonly string[] DateFormats =
        {
            "yyMMdd HH:mm:ss:fff", "yyyyMMdd HH:mm:ss:fff", "yyMMdd HH:mm:ss", "yyyyMMdd HH:mm:ss",
            "yyMMdd HH:mm", "yyyyMMdd HH:mm", "yyMMdd", "yyyyMMdd", "yyyy-MM-dd HH:mm:ss.fff", "MM/dd/yyyy"
        };
        static bool registered;

        // Functions are bound when a connection opens, so this runs before the first Open.
        public static void Register()
        {
            lock (DateFormats)
            {
                if (registered)
                    return;
                registered = true;
                foreach (Type t in new[] { typeof(GetDate), typeof(DateDiff), typeof(Format), typeof(ConvertTo), typeof(Stuff), typeof(Concat) })
                    SqliteFunction.RegisterFunction(t);
            }
        }

        public static DateTime ParseDate(object v)
        {
            string s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            DateTime d;
            if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d;
            return DateTime.Parse(s, CultureInfo.InvariantCulture);
        }

        public static string DateText(DateTime d)
        {
            return d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }

    // An exception becomes a SQLite error (returned, never thrown through SQLite).
    abstract class Scalar : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            try
            {
                return Call(args);
            }
            catch (Exception e)
            {
                return e;
            }
        }

        protected abstract object Call(object[] args);
    }

    [SqliteFunction(Name = "GETDATE", Arguments = 0, FuncType = FunctionType.Scalar)]
    class GetDate : Scalar
    {
        protected override object Call(object[] args)
        {
            return SqlFunctions.DateText(DateTime.Now);
        }
    }

    // DATEDIFF('day', a, b): calendar-day boundaries crossed from a to b.
    [SqliteFunction(Name = "DATEDIFF", Arguments = 3, FuncType = FunctionType.Scalar)]
    class DateDiff : Scalar
    {
        protected override object Call(object[] args)
        {
            string part = Convert.ToString(args[0]).ToLowerInvariant();
            if (part != "day" && part != "dd" && part != "d")
                throw new NotSupportedException("DATEDIFF datepart '" + part + "' is not supported.");
            if (args[1] is DBNull || args[2] is DBNull)
                return DBNull.Value;
            return (long)(SqlFunctions.ParseDate(args[2]).Date - SqlFunctions.ParseDate(args[1]).Date).TotalDays;
        }
    }

    // FORMAT(date, '.NET format string'), invariant culture.
    [SqliteFunction(Name = "FORMAT", Arguments = 2, FuncType = FunctionType.Scalar)]
    class Format : Scalar
    {
        protected override object Call(object[] args)
        {
            if (args[0] is DBNull)
                return DBNull.Value;
            return SqlFunctions.ParseDate(args[0]).ToString(Convert.ToString(args[1]), CultureInfo.InvariantCulture);
        }
    }

    // CONVERT('type', value): date types give date text, the rest text.
    [SqliteFunction(Name = "CONVERT", Arguments = 2, FuncType = FunctionType.Scalar)]
    class ConvertTo : Scalar
    {
        protected override object Call(object[] args)
        {
            string type = Convert.ToString(args[0]).ToLowerInvariant();
            if (args[1] is DBNull)
                return DBNull.Value;
            if (type.Contains("date"))
                return SqlFunctions.DateText(SqlFunctions.ParseDate(args[1]));
            return Sql.Text(args[1]);
        }
    }

    // STUFF(s, start, length, insert), 1-based; NULL when start is outside s.
    [SqliteFunction(Name = "STUFF", Arguments = 4, FuncType = FunctionType.Scalar)]
    class Stuff : Scalar
    {
        protected override object Call(object[] args)
        {
            if (args[0] is DBNull)
                return DBNull.Value;
            string s = Sql.Text(args[0]);
            int start = Convert.ToInt32(args[1]), length = Convert.ToInt32(args[2]);
            if (start < 1 || start > s.Length || length < 0)
                return DBNull.Value;
            return s.Remove(start - 1, Math.Min(length, s.Length - start + 1)).Insert(start - 1, args[3] is DBNull ? "" : Sql.Text(args[3]));
        }
    }

    // CONCAT(...): NULLs count as empty text.
    [SqliteFunction(Name = "CONCAT", Arguments = -1, FuncType = FunctionType.Scalar)]
    class Concat : Scalar
    {
        protected override object Call(object[] args)
        {
            StringBuilder sb = new StringBuilder();
            foreach (object a in args)
                if (!(a is DBNull))
                    sb.Append(Sql.Text(a));
            return sb.ToString();
        }
    }
}
