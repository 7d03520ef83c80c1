// Stand-in for the ADSI WinNT provider (System.DirectoryServices): the computer
// "WinNT://MACHINE,computer" has as children the users of $STANDIN_ROOT/etc/passwd and the groups
// of $STANDIN_ROOT/etc/group; a group's members are the names in its etc/group member list.
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace System.DirectoryServices
{
    public class DirectoryEntry : Component
    {
        private readonly string machine;

        public DirectoryEntry(string path)
        {
            machine = path.Substring("WinNT://".Length).Split(',')[0];
            Name = machine;
            SchemaClassName = "Computer";
            Path = path;
        }

        // The objects Invoke("Members") hands back are entries themselves.
        public DirectoryEntry(object adsObject) : this(((DirectoryEntry)adsObject).machine, ((DirectoryEntry)adsObject).Name, ((DirectoryEntry)adsObject).SchemaClassName)
        {
        }

        private DirectoryEntry(string machine, string name, string schemaClassName)
        {
            this.machine = machine;
            Name = name;
            SchemaClassName = schemaClassName;
            Path = $"WinNT://WORKGROUP/{machine}/{name}";
        }

        public string Name { get; }

        public string SchemaClassName { get; }

        public string Path { get; }

        public IEnumerable Children
        {
            get
            {
                return Read("passwd").Select(user => new DirectoryEntry(machine, user[0], "User"))
                    .Concat(Read("group").Select(group => new DirectoryEntry(machine, group[0], "Group")))
                    .ToList();
            }
        }

        // Only "Members" is called: a member whose name is a group's name is that group.
        public object Invoke(string methodName, params object[] args)
        {
            string[][] groups = Read("group");
            return groups.First(group => group[0] == Name)[3]
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(member => new DirectoryEntry(machine, member, groups.Any(group => group[0] == member) ? "Group" : "User"))
                .ToList();
        }

        // The colon-separated fields of each line of etc/FILE.
        private static string[][] Read(string file)
        {
            return File.ReadAllLines(IO.Path.Combine(Environment.GetEnvironmentVariable("STANDIN_ROOT"), "etc", file))
                .Select(line => line.Split(':'))
                .ToArray();
        }
    }
}
