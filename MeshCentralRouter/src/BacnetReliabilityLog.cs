/*
 * Appends timestamped lifecycle marks as JSON lines to a file under local application data. The
 * lock serializes writers within the process. When the file passes 2 MiB it is renamed to a single
 * ".1" backup, replacing any older one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace MeshCentralRouter
{
    internal static class BacnetReliabilityLog
    {
        private static readonly object sync = new object();

        internal static void Mark(string traceId, string stage, string code = null)
        {
            try
            {
                lock (sync)
                {
                    string folder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "elneNia", "Router");
                    Directory.CreateDirectory(folder);
                    string path = Path.Combine(folder, "bacnet-lifecycle.jsonl");
                    // The size check runs before each append, so the file can exceed the limit by
                    // at most one row.
                    if (File.Exists(path) && new FileInfo(path).Length > 2097152)
                    {
                        string old = path + ".1";
                        if (File.Exists(old))
                        {
                            File.Delete(old);
                        }
                        File.Move(path, old);
                    }
                    // Each line has four keys, and a missing code serializes as JSON null.
                    var row = new Dictionary<string, string>();
                    row["ts"] = DateTime.UtcNow.ToString("o");
                    row["traceId"] = traceId;
                    row["stage"] = stage;
                    row["code"] = code;
                    // UTF8Encoding(false) writes no byte-order mark, so appended lines never get
                    // one in the middle of the file.
                    File.AppendAllText(path, new JavaScriptSerializer().Serialize(row) + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch
            {
                // diagnostics must never change communication behavior.
            }
        }
    }
}
