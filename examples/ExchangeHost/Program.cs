/*
 * Runs a chain of IMWInvoke calls from the command line against one MWInvoke: Main inits it with
 * the version and debug logging, splits the remaining arguments at '+' into calls and runs each in
 * turn, on a new thread when prefixed with &. Call finds the method on IMWInvoke by name, converts
 * the text arguments to its parameter types, and prints the return value and any out structs.
 * Background threads are joined before DisPose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using MonadMgrDlls;

namespace ExchangeHost
{
    // Does the backup agent's part: ExchangeHost VERSION METHOD ARGS... [+ METHOD ARGS...]
    // VERSION: 6 (2007), 7 (2010), 8 (2013). A method prefixed with & runs in the background; "sleep MS" waits.
    // Arguments: null for none, a,b,c for a string list, a date or a file time for a time.
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ExchangeHost VERSION METHOD ARGS... [+ METHOD ARGS...]");
                return 2;
            }
            MWInvoke mw = new MWInvoke();
            int ret = mw.Init(int.Parse(args[0]), (int)CTraceLog.TraceLog.LogLevel.TRC_DEBUG);
            Console.WriteLine("Init -> {0}", ret);
            List<Thread> background = new List<Thread>();
            string[] rest = args.Skip(1).ToArray();
            // Only Init assigns ret, so the calls run only when Init returned 0, and the exit code
            // is Init's result.
            while (ret == 0 && rest.Length > 0)
            {
                string[] call = rest.TakeWhile(a => a != "+").ToArray();
                // Skipping call.Length + 1 drops the call and its '+'; e.g. "GetDatabaseStatus DB
                // false + sleep 500" gives call [GetDatabaseStatus, DB, false] and rest [sleep,
                // 500], and the next round skips past the end, leaving rest empty.
                rest = rest.Skip(call.Length + 1).ToArray();
                if (call[0] == "sleep")
                    Thread.Sleep(int.Parse(call[1]));
                else if (call[0].StartsWith("&"))
                {
                    // The lambda captures this round's call array, which later rounds don't
                    // overwrite because call is declared inside the loop.
                    Thread t = new Thread(() => Call(mw, call[0].Substring(1), call.Skip(1).ToArray()));
                    t.Start();
                    background.Add(t);
                }
                else
                    Call(mw, call[0], call.Skip(1).ToArray());
            }
            background.ForEach(t => t.Join());
            mw.DisPose();
            return ret;
        }

        static void Call(MWInvoke mw, string name, string[] args)
        {
            // A name that IMWInvoke lacks gives null here, so GetParameters on the next line
            // throws.
            MethodInfo m = typeof(IMWInvoke).GetMethod(name);
            ParameterInfo[] ps = m.GetParameters();
            object[] values = new object[ps.Length];
            // The index a counts text arguments apart from i because out parameters consume none;
            // their slots stay null until Invoke writes the results into values.
            for (int i = 0, a = 0; i < ps.Length; i++)
            {
                if (!ps[i].IsOut)
                    values[i] = Convert(args[a++], ps[i].ParameterType);
            }
            object result;
            try
            {
                result = m.Invoke(mw, values);
            }
            catch (TargetInvocationException e)
            {
                // Exceptions from the method arrive wrapped in TargetInvocationException; the
                // inner one is reported and no out values are printed.
                Console.WriteLine("{0} threw {1}: {2}", name, e.InnerException.GetType().Name, e.InnerException.Message);
                return;
            }
            Console.WriteLine("{0} -> {1}", name, result ?? "done");
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i].IsOut)
                    Print(ps[i].Name, values[i]);
            }
        }

        static object Convert(string arg, Type type)
        {
            // The word "null" passes null for any type; an empty string list gives an empty array,
            // where Split would have given one empty entry.
            if (arg == "null")
                return null;
            if (type == typeof(string[]))
                return arg.Length == 0 ? new string[0] : arg.Split(',');
            // A long is read as a number first, and otherwise as a date converted to a file time.
            if (type == typeof(long))
                return long.TryParse(arg, out long time) ? time : DateTime.Parse(arg, CultureInfo.InvariantCulture).ToFileTime();
            return System.Convert.ChangeType(arg, type, CultureInfo.InvariantCulture);
        }

        static string Show(object value)
        {
            // A long above 10^17 is taken as a file time and also shown as its local date and
            // time; smaller longs and all other values print as they are.
            return value is long time && time > 100000000000000000L ? time + " (" + DateTime.FromFileTime(time).ToString("yyyy-MM-dd HH:mm:ss") + ")" : value + "";
        }

        // Prints a returned struct; an array field shows as many entries as the struct's count field says.
        static void Print(string name, object value)
        {
            FieldInfo[] fields = value.GetType().GetFields();
            // The count is the first int field GetFields returns, or 0 when there is none; for
            // CMMailboxList that is imbItemCount, its only int field.
            int count = fields.Where(f => f.FieldType == typeof(int)).Select(f => (int)f.GetValue(value)).FirstOrDefault();
            Console.WriteLine("  {0}: {1}", name, string.Join(", ", fields.Where(f => !f.FieldType.IsArray).Select(f => f.Name + "=" + Show(f.GetValue(value)))));
            foreach (FieldInfo f in fields.Where(f => f.FieldType.IsArray))
            {
                Array items = (Array)f.GetValue(value);
                // The count is clamped between 0 and the array length; e.g. a count of 5 with 3
                // entries prints 3.
                for (int i = 0; i < Math.Min(Math.Max(count, 0), items.Length); i++)
                    Print(f.Name + "[" + i + "]", items.GetValue(i));
            }
        }
    }
}
