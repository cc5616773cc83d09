// Stands in for Log Parser's MSUtil COM library, which needs Windows: it runs the one query form
// that Main builds, SELECT field,... from '<file>', on a W3C extended log file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MSUtil
{
    public interface ILogRecord
    {
        object getValue(int index);
    }

    public interface ILogRecordset
    {
        bool atEnd();
        ILogRecord getRecord();
        void moveNext();
    }

    public class LogQueryClassClass
    {
        public ILogRecordset Execute(string query, COMW3CInputContextClassClass inputFormat)
        {
            // Log Parser accepts WHERE, GROUP BY, ORDER BY and other clauses, but this stub
            // rejects any query with such clauses and throws ArgumentException.
            var m = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+'([^']*)'\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                throw new ArgumentException("Query is not of the form SELECT field,... FROM '<file>': " + query);
            }

            var fields = m.Groups[1].Value.Split(',').Select(f => f.Trim()).ToArray();
            return new Recordset(inputFormat.Read(m.Groups[2].Value, fields));
        }
    }

    public class COMW3CInputContextClassClass
    {
        // Each data line is split by the last '#Fields:' directive before it; '-' is an empty field.
        internal List<string[]> Read(string file, string[] selected)
        {
            var rows = new List<string[]>();
            var names = new List<string>();

            foreach (var line in File.ReadAllLines(file))
            {
                if (line.StartsWith("#Fields:"))
                {
                    names = line.Substring(8).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
                }
                else if (!line.StartsWith("#") && line.Trim().Length > 0)
                {
                    var values = line.Split(' ');
                    rows.Add(selected.Select(f =>
                    {
                        var n = names.IndexOf(f);
                        if (n < 0)
                        {
                            throw new ArgumentException("Field '" + f + "' is not in the log's #Fields: " + file);
                        }

                        return values[n] == "-" ? "" : values[n];
                    }).ToArray());
                }
            }

            return rows;
        }
    }

    class Recordset : ILogRecordset, ILogRecord
    {
        private readonly List<string[]> rows;
        private int pos;

        public Recordset(List<string[]> rows)
        {
            this.rows = rows;
        }

        public bool atEnd() => pos >= rows.Count;

        public ILogRecord getRecord() => this;

        public void moveNext() => pos++;

        public object getValue(int index) => rows[pos][index];
    }
}
