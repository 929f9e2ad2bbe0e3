// The start: a console host that does the host engine's part and no more. It registers the
// provider as regasm does, creates the controller by its ProgId, prints each OnMessage event, and
// runs one command a line from standard input (see README.md).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CaoProv.Microsoft.AzureIoT;
using ORiN2.ManagedCaoProvBase;

namespace Example
{
    internal static class Program
    {
        private const string ProgId = "CaoProv.Microsoft.AzureIoT";

        private static CaoManagedProvControllerBase s_controller;
        private static readonly Dictionary<string, CaoManagedProvVariableBase> s_variables = new Dictionary<string, CaoManagedProvVariableBase>();

        private static void Main()
        {
            Type type = typeof(CaoManagedProvController);
            // Every static method of the controller type marked with ComRegisterFunctionAttribute,
            // public or not, is invoked with the type as its one argument, which is the call a COM
            // registration function expects.
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.IsDefined(typeof(ComRegisterFunctionAttribute)))
                {
                    method.Invoke(null, new object[] { type });
                }
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splits the line into words: a double-quoted run becomes one word without its
                // quotes, and anything else splits at white space. For example, add v1 "a b" gives
                // add, v1 and a b.
                List<string> words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToList();
                if (words.Count == 0)
                {
                    continue;
                }
                try
                {
                    // The text after the first word is passed whole as rest, so connect Server=1 ;
                    // Port=2 hands Server=1 ; Port=2 to Connect with its inner spaces kept.
                    Console.WriteLine(Run(words, line.Trim().Substring(words[0].Length).Trim()));
                }
                catch (Exception ex)
                {
                    // A failing command, such as one missing its variable name or one used before
                    // connect, is reported here and the loop reads on.
                    Console.WriteLine("error: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            // End of input closes any open controller.
            Disconnect();
        }

        private static string Run(List<string> words, string rest)
        {
            switch (words[0].ToLowerInvariant())
            {
                case "connect":
                    // A new connect first drops the previous controller and its variables;
                    // s_controller is set only after Connect returns, so a failed connect leaves
                    // no controller.
                    Disconnect();
                    CaoManagedProvControllerBase controller = CaoManagedProvControllerBase.CreateInstance(ProgId);
                    controller.OnMessage += message => Console.WriteLine(
                        "OnMessage Number=" + message.Number + " Value=" + Show(message.Value) + " DateTime=" + message.DateTime + " Description=" + message.Description);
                    controller.Connect("AzureIoT", rest);
                    s_controller = controller;
                    return "connected";
                case "names":
                    return Show(s_controller.get_VariableNames(""));
                case "add":
                    // The option string is rest after the first occurrence of the name: add v1
                    // @Opt=1 gives name v1 and option @Opt=1.
                    s_variables[words[1]] = s_controller.AddVariable(words[1], rest.Substring(rest.IndexOf(words[1]) + words[1].Length).Trim());
                    return "added " + words[1];
                case "get":
                    return Show(s_variables[words[1]].Value);
                case "put":
                    // One value puts a string and several put a string array: put v a b stores {a,
                    // b}, and put v alone puts an empty array.
                    s_variables[words[1]].Value = words.Count == 3 ? (object)words[2] : words.Skip(2).ToArray();
                    return "put";
                case "execute":
                    return Show(s_controller.Execute(words[1], words.Count > 2 ? words.Skip(2).ToArray() : null));
                case "disconnect":
                    Disconnect();
                    return "disconnected";
                default:
                    return "unknown command: " + words[0];
            }
        }

        /// <summary>
        /// Clears the variables even when there is no controller, because each came from the
        /// controller that has just been closed.
        /// </summary>
        private static void Disconnect()
        {
            if (s_controller != null)
            {
                s_controller.Disconnect();
                s_controller.Dispose();
                s_controller = null;
            }
            s_variables.Clear();
        }

        /// <summary>
        /// Arrays print their elements joined by a comma and a space, and null prints as (null).
        /// </summary>
        private static string Show(object value)
        {
            if (value is Array array)
            {
                return string.Join(", ", array.Cast<object>());
            }
            return value == null ? "(null)" : value.ToString();
        }
    }
}
