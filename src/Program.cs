/*
 * Reads a W3C web log through the Log Parser COM library and writes, for each host-and-path, the
 * distinct query parameter names seen in its requests. Main takes the log path from GetArgs,
 * queries host, URI stem and URI query for every record, and merges each record's parameter names
 * into a dictionary keyed by host plus stem. OutputCsv then writes that dictionary to
 * page_params.csv in the working directory.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using MSUtil;

namespace PageParams
{
    class Program
    {
        /// <summary>
        /// Returns the first argument and ignores any others; with no arguments it prints usage and
        /// ends the process with exit code -1.
        /// </summary>
        private static string GetArgs(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Please provide a log file.");
                Console.WriteLine("Usage: ParamsToCSV <log file>");
                Environment.Exit(-1);
            }

            return args[0];
        }

        private static void OutputCsv(Dictionary<string, List<string>> data)
        {
            var path = System.IO.Directory.GetCurrentDirectory();
            path = System.IO.Path.Combine(path, "page_params.csv");

            // CreateText truncates any existing file, so each run starts fresh with the header;
            // every later write reopens the file to append.
            using (var s = System.IO.File.CreateText(path))
            {
                s.Write("URL,Parameters\n");
            }

            foreach (var url in data.Keys)
            {
                using (var s = System.IO.File.AppendText(path))
                {
                    // Values are written unquoted, so a URL with parameters a and b becomes the
                    // row "host/path,a;b;" with a trailing semicolon.
                    s.Write(url + ",");
                }

                foreach (var param in data[url])
                {
                    using (var s = System.IO.File.AppendText(path))
                    {
                        s.Write(param + ";");
                    }
                }

                using (var s = System.IO.File.AppendText(path))
                {
                    s.Write("\n");
                }
            }

            Console.WriteLine("Complete: {0}", path);
        }

        static void Main(string[] args)
        {
            string logFile = GetArgs(args);

            // The getValue indexes 0, 1 and 2 below depend on this column order.
            const string query = "SELECT cs-host,cs-uri-stem,cs-uri-query from '{0}'";
            string cmd = string.Format(query, logFile);

            MSUtil.ILogRecordset recordSet = null;
            var logQuery = new MSUtil.LogQueryClassClass();
            var inputFormat = new MSUtil.COMW3CInputContextClassClass();

            var parsedData = new NameValueCollection();
            var paramSet = new Dictionary<string, List<string>>();

            string host;
            string uriStem;
            string uriQuery;

            int i = 0;

            try
            {
                recordSet = logQuery.Execute(cmd, inputFormat);

                Console.WriteLine("Processing...");
                while (!recordSet.atEnd())
                {
                    // parameter extraction
                    var keySet = new List<string>();

                    ILogRecord currentLogRecord = recordSet.getRecord();

                    host = currentLogRecord.getValue(0).ToString();
                    uriStem = currentLogRecord.getValue(1).ToString();
                    uriQuery = currentLogRecord.getValue(2).ToString();
                   
                    // Host and stem are joined with no separator: "example.com" and "/a.aspx" give
                    // the key "example.com/a.aspx".
                    var fullPath = host + uriStem;

                    parsedData = HttpUtility.ParseQueryString(uriQuery);

                    foreach (var k in parsedData.AllKeys)
                    {
                        keySet.Add(k);
                    }

                    // there will be duplicate processing here, but
                    // this job does not need to be that fast
                    if (!paramSet.ContainsKey(fullPath))
                    {
                        paramSet.Add(fullPath, keySet);
                    }
                    else
                    {
                        foreach (var k in keySet)
                        {
                            if (!paramSet[fullPath].Contains(k))
                            {
                                paramSet[fullPath].Add(k);
                            }
                        }
                    }

                    // Counts every record read, including those without a query string.
                    i++;

                    recordSet.moveNext();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }

            OutputCsv(paramSet);

            Console.WriteLine("{0:D} records processed", i);
        }
    }
}
