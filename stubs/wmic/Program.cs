// Stand-in for the WMI provider host (WmiPrvSE) and its client, wmic.exe:
//   wmic path CLASS get                  lists the instances of a class that installutil registered
//   wmic path CLASS.KEY="value" get      gets one instance by its key through its [ManagementBind]
//   wmic path CLASS call METHOD args...  calls one of its [ManagementTask] methods
// It loads the provider's assembly from its registration, calls the [ManagementEnumerator] and
// prints each instance's key and probe properties as Name=Value lines, a blank line between
// instances.
using Microsoft.Win32;
using System;
using System.Collections;
using System.Linq;
using System.Management.Instrumentation;
using System.Reflection;
using System.Text.RegularExpressions;

namespace WmicStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3 || !args[0].Equals("path", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("usage: wmic path CLASS get | wmic path CLASS call METHOD [args...]");
                return 1;
            }

            // An object path, CLASS.KEY="value", names one instance.
            string[] path = args[1].Split(new[] { '.' }, 2);
            Type type;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DefaultManagementInstaller.RegistrationKey + "\\" + path[0]))
            {
                if (key == null)
                {
                    Console.Error.WriteLine("ERROR:\nDescription = Invalid class ");
                    return 1;
                }
                type = Assembly.LoadFrom((string)key.GetValue("Assembly")).GetType((string)key.GetValue("Type"), true);
            }

            if (args[2].Equals("get", StringComparison.OrdinalIgnoreCase))
            {
                return path.Length == 2 ? GetOne(type, path[1]) : Get(type);
            }
            if (args[2].Equals("call", StringComparison.OrdinalIgnoreCase) && args.Length > 3)
            {
                return Call(type, args[3], args.Skip(4).ToArray());
            }
            Console.Error.WriteLine("ERROR:\nDescription = Invalid verb switch.");
            return 1;
        }

        private static int Get(Type type)
        {
            MethodInfo enumerator = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .First(method => method.IsDefined(typeof(ManagementEnumeratorAttribute), false));
            return Print(type, (IEnumerable)enumerator.Invoke(null, null));
        }

        // KEY="value" or KEY='value', with \\ and \" escaped as in an object path.
        private static int GetOne(Type type, string keyValue)
        {
            string value = Regex.Replace(keyValue.Substring(keyValue.IndexOf('=') + 1).Trim('"', '\''), @"\\(.)", "$1");
            object instance;
            try
            {
                instance = Bind(type, value);
            }
            catch (InvalidCastException)
            {
                Console.Error.WriteLine("ERROR:\nDescription = Generic failure ");
                return 1;
            }
            if (instance == null)
            {
                Console.Error.WriteLine("ERROR:\nDescription = Not found ");
                return 1;
            }
            return Print(type, new[] { instance });
        }

        /// <summary>
        /// Binds a key value as the host does: it is converted to the type of the [ManagementBind]
        /// constructor's or static method's parameter, which throws InvalidCastException when a
        /// string cannot become that type.
        /// </summary>
        public static object Bind(Type type, string key)
        {
            MethodBase bind = type.GetConstructors().Cast<MethodBase>().Concat(type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .First(method => method.IsDefined(typeof(ManagementBindAttribute), false));
            object[] values = { Convert.ChangeType(key, bind.GetParameters()[0].ParameterType) };
            return bind is ConstructorInfo constructor ? constructor.Invoke(values) : bind.Invoke(null, values);
        }

        private static int Print(Type type, IEnumerable instances)
        {
            PropertyInfo[] properties = type.GetProperties()
                .Where(property => property.IsDefined(typeof(ManagementKeyAttribute), false) || property.IsDefined(typeof(ManagementProbeAttribute), false))
                .OrderBy(property => property.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            int count = 0;
            foreach (object instance in instances ?? new object[0])
            {
                Console.WriteLine();
                foreach (PropertyInfo property in properties)
                {
                    Console.WriteLine($"{property.Name}={Format(Read(property, instance))}");
                }
                count++;
            }
            if (count == 0)
            {
                Console.WriteLine("No Instance(s) Available.");
            }
            return 0;
        }

        // A probe that throws leaves its value empty, as the host leaves the property unset.
        private static object Read(PropertyInfo property, object instance)
        {
            try
            {
                return property.GetValue(instance);
            }
            catch (TargetInvocationException)
            {
                return null;
            }
        }

        // Arrays print as wmic prints them: {"a","b"}.
        private static string Format(object value)
        {
            if (value is IEnumerable values && !(value is string))
            {
                return "{" + string.Join(",", values.Cast<object>().Select(item => $"\"{item}\"")) + "}";
            }
            return Convert.ToString(value);
        }

        private static int Call(Type type, string name, string[] args)
        {
            MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && m.IsDefined(typeof(ManagementTaskAttribute), false));
            if (method == null)
            {
                Console.Error.WriteLine("ERROR:\nDescription = Invalid method Parameter(s) ");
                return 1;
            }

            // Arguments are taken in the method's order; one left out is passed as missing.
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = parameters
                .Select((parameter, i) => i < args.Length ? Convert.ChangeType(args[i], parameter.ParameterType) : (parameter.IsOptional ? Type.Missing : null))
                .ToArray();

            Console.WriteLine($"Executing ({type.Name})->{method.Name}()");
            object result = method.Invoke(null, values);
            Console.WriteLine("Method execution successful.");
            if (method.ReturnType != typeof(void))
            {
                Console.WriteLine("Out Parameters:");
                Console.WriteLine($"ReturnValue={Format(result)}");
            }
            return 0;
        }
    }
}
