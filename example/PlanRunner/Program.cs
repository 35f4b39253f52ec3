// The plan runner: does the test executive's part and no more. It loads QTMToolKit.dll, sets the
// kernel's current unit, and runs a plan of one step a line:
//   Class.Test<TAB>Name=Value<TAB>Name=Value ...
// A Name that is a public property of the class sets it; the others are the test's arguments.
// What it prints of each step it also writes to the test plan log, the debug window "TPL".
// Usage: mono PlanRunner.exe PLAN [--serial SN] [--unit N]
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using RALNOZA.QTMDotNetKernelInterface;

namespace RALNOZA.QTMToolKit.PlanRunner
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string plan = null, serial = null;
            int unit = -1;
            // Each argument that is not a recognised flag with a value after it becomes the plan
            // path, and a later one replaces an earlier one. For example, "p.txt --serial" ends
            // with plan = "--serial", because that flag has no value after it.
            for (int i = 0; i < args.Length; i++)
            {
                // The flag's value is consumed by ++i so it is not read again as the plan. A
                // --unit value that is not an integer makes int.Parse throw out of Main.
                if (args[i] == "--serial" && i + 1 < args.Length)
                    serial = args[++i];
                else if (args[i] == "--unit" && i + 1 < args.Length)
                    unit = int.Parse(args[++i]);
                else
                    plan = args[i];
            }
            // Exit code 2 is kept apart from 1, which Run returns when a step failed.
            if (plan == null)
            {
                Console.Error.WriteLine("usage: mono PlanRunner.exe PLAN [--serial SN] [--unit N]");
                return 2;
            }
            // This runs before the toolkit is loaded or any step runs. When the flags are omitted,
            // the kernel receives a null serial and unit -1.
            SerialNumber.SetCurrentUnit(serial, unit);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the event keeps the process alive after Ctrl+C. Only the kernel's
                // stop/abort flag is raised, and Run itself never reads that flag.
                e.Cancel = true;
                QTMInfo.CheckForAnyStopAbortMsg = true;
            };
            // The DLL is looked up beside PlanRunner.exe, not in the current directory.
            Assembly toolKit = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QTMToolKit.dll"));
            return Run(toolKit, File.ReadAllLines(plan), Console.Out);
        }

        /// <summary>Runs the plan's steps with one instance per class; 0 when no step threw or returned false.</summary>
        public static int Run(Assembly toolKit, IEnumerable<string> plan, TextWriter output)
        {
            // There is one instance per class for the whole plan, so properties set by one step
            // remain set for later steps of the same class.
            Dictionary<Type, object> instances = new Dictionary<Type, object>();
            bool passed = true;
            foreach (string line in plan)
            {
                // Blank lines and lines starting with # are skipped without being reported.
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                    continue;
                // Trimming '\r' handles plans with CRLF line endings. Fields are separated by tabs
                // only, and field 0 is the step name.
                string[] items = line.TrimEnd('\r').Split('\t');
                string step = items[0].Trim();
                // The step name is printed before it is looked up, so a FAILED line always follows
                // its own step.
                Report(output, step);
                try
                {
                    int dot = step.LastIndexOf('.');
                    // The class is the text before the last dot, compared with the simple
                    // Type.Name, and the first match wins. For example, "Dmm.Read" gives dot = 3,
                    // class "Dmm" and method "Read". A step with no dot gives class "", so no type
                    // matches.
                    Type type = toolKit.GetTypes().FirstOrDefault(t => t.Name == step.Substring(0, Math.Max(dot, 0)));
                    // GetMethod by name alone throws AmbiguousMatchException for an overloaded
                    // name. That exception is caught below and reported as a failure.
                    MethodInfo method = type?.GetMethod(step.Substring(dot + 1));
                    if (method == null)
                        throw new ArgumentException("No test named " + step);
                    object instance;
                    // Create runs only on the first step of each class, so default values are
                    // applied once.
                    if (!instances.TryGetValue(type, out instance))
                        instances[type] = instance = Create(type);

                    Dictionary<string, string> values = new Dictionary<string, string>();
                    // Items are handled in order and properties are set immediately. If a name
                    // repeats, its last value wins.
                    foreach (string item in items.Skip(1).Where(i => i.Trim().Length > 0))
                    {
                        // Only the first '=' splits the item, so "Expr=a=b" gives the value "a=b".
                        int equals = item.IndexOf('=');
                        if (equals < 0)
                            throw new ArgumentException("Expected Name=Value, got \"" + item + "\"");
                        string name = item.Substring(0, equals).Trim();
                        // This is a case-sensitive lookup of a public property. Any name that is
                        // not a property becomes a test argument instead.
                        PropertyInfo property = type.GetProperty(name);
                        if (property != null)
                            property.SetValue(instance, Convert(item.Substring(equals + 1), property.PropertyType));
                        else
                            values[name] = item.Substring(equals + 1);
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    object[] arguments = new object[parameters.Length];
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        // Out parameters get no input and stay null until Invoke fills them.
                        if (parameters[i].IsOut)
                            continue;
                        string value;
                        // A missing argument falls back to a method-level [QTMParameter] whose
                        // ArgumentName matches.
                        if (!values.TryGetValue(parameters[i].Name, out value))
                            value = method.GetCustomAttributes<QTMParameterAttribute>()
                                .Where(a => a.ArgumentName == parameters[i].Name).Select(a => a.DefaultValue).FirstOrDefault();
                        Type argumentType = parameters[i].ParameterType;
                        // With no value from either source, a value type gets its default (0 or
                        // false) and a reference type gets null.
                        arguments[i] = value != null ? Convert(value, argumentType)
                            : argumentType.IsValueType ? Activator.CreateInstance(argumentType) : null;
                    }

                    // An exception thrown inside the test arrives wrapped in a
                    // TargetInvocationException, which is unwrapped in the catch block.
                    object result = method.Invoke(instance, arguments);
                    if (method.ReturnType != typeof(void))
                        Report(output, "  returned " + Show(result));
                    // Only a boxed bool false fails the plan. A null or non-bool result counts as
                    // passed.
                    if (Equals(result, false))
                        passed = false;
                    // Invoke writes out values back into the arguments array, which is why they
                    // are read from it here.
                    for (int i = 0; i < parameters.Length; i++)
                        if (parameters[i].IsOut)
                            Report(output, "  " + parameters[i].Name + " = " + Show(arguments[i]));
                    foreach (PropertyInfo property in type.GetProperties().Where(p => p.CanRead))
                    {
                        QTMParameterAttribute attribute = property.GetCustomAttribute<QTMParameterAttribute>();
                        // An output property is reported when TestList is null or its
                        // comma-separated names include this method. For example, "Measure,
                        // Calibrate" reports after both of those tests.
                        if (attribute != null && attribute.IOType == ParameterIOType.Output &&
                            (attribute.TestList == null || attribute.TestList.Split(',').Any(t => t.Trim() == method.Name)))
                            Report(output, "  " + property.Name + " = " + Show(property.GetValue(instance)));
                    }
                }
                catch (Exception ex)
                {
                    // The test's own exception is reported, not the reflection wrapper.
                    if (ex is TargetInvocationException && ex.InnerException != null)
                        ex = ex.InnerException;
                    Report(output, "  FAILED: " + ex.GetType().Name + ": " + ex.Message);
                    passed = false;
                }
            }
            return passed ? 0 : 1;
        }

        /// <summary>Prints a line of the plan's log and keeps it in the kernel's test plan log, the debug window "TPL".</summary>
        private static void Report(TextWriter output, string line)
        {
            // Every line goes both to the given writer and to the kernel window "TPL".
            output.WriteLine(line);
            DebugMessage.Write("TPL", line);
        }

        /// <summary>Creates a test class and gives each property the DefaultValue of its [QTMParameter].</summary>
        private static object Create(Type type)
        {
            // Passing true allows a non-public parameterless constructor.
            object instance = Activator.CreateInstance(type, true);
            foreach (PropertyInfo property in type.GetProperties().Where(p => p.CanWrite))
            {
                QTMParameterAttribute attribute = property.GetCustomAttribute<QTMParameterAttribute>();
                // Only writable properties whose attribute has a non-null DefaultValue are
                // initialised.
                if (attribute != null && attribute.DefaultValue != null)
                    property.SetValue(instance, Convert(attribute.DefaultValue, property.PropertyType));
            }
            return instance;
        }

        private static object Convert(string value, Type type)
        {
            // A string is returned untouched, keeping any spaces around it.
            if (type == typeof(string))
                return value;
            if (type == typeof(DataTable))
            {
                DataTable table = new DataTable();
                // DataTable.ReadXml(string) treats the value as a file name, not as XML text.
                table.ReadXml(value);
                return table;
            }
            value = value.Trim();
            // "Yes" and "No" are accepted for bool in any case. Other text such as "true" goes to
            // the type converter.
            if (type == typeof(bool) && (value.Equals("Yes", StringComparison.OrdinalIgnoreCase) || value.Equals("No", StringComparison.OrdinalIgnoreCase)))
                return value.Equals("Yes", StringComparison.OrdinalIgnoreCase);
            // Empty text after trimming gives the type's default instead of a converter error.
            if (value.Length == 0)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            // The invariant culture means "1.5" is parsed the same way on any machine locale.
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
        }

        private static string Show(object value)
        {
            if (value == null)
                return "(null)";
            // Arrays are printed as their elements, for example "[1, 2, 3]", instead of the
            // array's type name.
            if (value is Array)
                return "[" + string.Join(", ", ((Array)value).Cast<object>()) + "]";
            return value.ToString();
        }
    }
}
