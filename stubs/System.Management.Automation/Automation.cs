// Stand-in for the PowerShell SDK, System.Management.Automation: Invoke hands the pipeline or script
// to the real PowerShell (pwsh on PATH), which prints each output object as an "OUT <json>" line and
// each error as an "ERR <message>" line; those become PSObjects and ErrorRecords.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Web.Script.Serialization;

namespace System.Management.Automation
{
    public class PSPropertyInfo
    {
        public object Value { get; internal set; }
    }

    public class PSMemberInfoCollection<T> where T : class
    {
        // Member names are matched without regard to case, as PowerShell does.
        internal readonly Dictionary<string, T> Members = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

        // An unknown name gives null.
        public T this[string name] { get => Members.TryGetValue(name, out T member) ? member : null; }
    }

    public class PSObject
    {
        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; } = new PSMemberInfoCollection<PSPropertyInfo>();

        // A JSON object gives one property per member; anything else gives none.
        internal PSObject(object value)
        {
            if (value is Dictionary<string, object> members)
            {
                foreach (KeyValuePair<string, object> member in members)
                {
                    Properties.Members[member.Key] = new PSPropertyInfo { Value = member.Value };
                }
            }
        }
    }

    public class ErrorRecord
    {
        private readonly string message;

        internal ErrorRecord(string message)
        {
            this.message = message;
        }

        public override string ToString() => message;
    }

    public class PSDataCollection<T> : Collection<T>
    {
    }

    public class PSDataStreams
    {
        public PSDataCollection<ErrorRecord> Error { get; } = new PSDataCollection<ErrorRecord>();
    }

    public class PowerShell : IDisposable
    {
        private readonly List<string> pipeline = new List<string>();

        public PSDataStreams Streams { get; } = new PSDataStreams();

        public bool HadErrors { get => Streams.Error.Count > 0; }

        // Each Invoke starts a new pwsh, so the runspace holds no state.
        public Runspace Runspace { get; set; }

        private PowerShell()
        {
        }

        public static PowerShell Create() => new PowerShell();

        public PowerShell AddCommand(string cmdlet)
        {
            pipeline.Add(cmdlet);
            return this;
        }

        public PowerShell AddScript(string script)
        {
            pipeline.Add(script);
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            // pwsh runs the pipeline with its own PowerShell class and prints each output object as
            // one-line JSON, then each error; a parse or terminating error ends the list.
            string body = Convert.ToBase64String(Encoding.Unicode.GetBytes(string.Join(" | ", pipeline)));
            string script = "$ps = [powershell]::Create().AddScript([Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('" + body + "')))\n"
                + "try { $ps.Invoke() | ForEach-Object { 'OUT ' + (ConvertTo-Json -InputObject $_ -Depth 2 -Compress) } } catch { $ps.Streams.Error.Add($_.Exception.InnerException.ErrorRecord) }\n"
                + "$ps.Streams.Error | ForEach-Object { 'ERR ' + (\"$_\" -replace '\\r?\\n', ' ') }";
            ProcessStartInfo info = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };

            Collection<PSObject> results = new Collection<PSObject>();
            JavaScriptSerializer json = new JavaScriptSerializer();
            using (Process pwsh = Process.Start(info))
            {
                // Other lines (warnings, host output) are not part of the result.
                string line;
                while ((line = pwsh.StandardOutput.ReadLine()) != null)
                {
                    if (line.StartsWith("OUT "))
                    {
                        results.Add(new PSObject(json.DeserializeObject(line.Substring(4))));
                    }
                    else if (line.StartsWith("ERR "))
                    {
                        Streams.Error.Add(new ErrorRecord(line.Substring(4)));
                    }
                }
                pwsh.WaitForExit();
            }
            return results;
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public class Runspace : IDisposable
    {
        internal Runspace()
        {
        }

        public void Open()
        {
        }

        public void Dispose()
        {
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace() => new Runspace();
    }
}
