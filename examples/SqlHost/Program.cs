// Stands in for SQL Server, the host that loads the wrapper: each line of standard input is a call, a
// function's name, then its arguments separated by | (NULL for a null). The name is bound to the
// public static [SqlFunction] method of IxderixSQLCLRWrapper, each argument converted to its
// parameter's type, and the result printed; all calls run in this one process, so the class's static
// state lasts from one call to the next as in SQL Server's loaded assembly. One more line form,
// SaveKeyStore followed by keyname|url|identifier|username|password for each key, stands in for the
// administrator's tool that writes the key store.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.SqlServer.Server;
using IxderixSQLCLRWrapper;
using Wrapper = IxderixSQLCLRWrapper.IxderixSQLCLRWrapper;

namespace SqlHost
{
    class Program
    {
        static void Main()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                string[] words = line.Split('|');
                string[] args = words.Skip(1).Select(a => a == "NULL" ? null : a).ToArray();
                if (words[0] == "SaveKeyStore")
                {
                    SaveKeyStore(args);
                    Console.WriteLine("{0} => saved {1} keys", words[0], args.Length / 5);
                    continue;
                }
                MethodInfo function = typeof(Wrapper).GetMethod(words[0], BindingFlags.Public | BindingFlags.Static);
                if (function == null || !function.IsDefined(typeof(SqlFunctionAttribute), false))
                {
                    Console.WriteLine("{0} => no such function", words[0]);
                    continue;
                }
                object[] values = function.GetParameters()
                    .Select((p, i) => args[i] == null ? null : Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture))
                    .ToArray();
                Console.WriteLine("{0} => {1}", line, function.Invoke(null, values));
            }
        }

        static void SaveKeyStore(string[] args)
        {
            var store = new Utility.MyFileCryptoKey { KeyStore = new List<Utility.MyCryptoKey>() };
            for (int i = 0; i + 4 < args.Length; i += 5)
            {
                store.KeyStore.Add(new Utility.MyCryptoKey
                {
                    KeyName = args[i], URL = args[i + 1], Identifier = args[i + 2], UserName = args[i + 3], Password = args[i + 4]
                });
            }
            Utility.MyFileCryptoKey.SaveKeyStore(Wrapper.GetKeyStoreFileName().Value, store);
        }
    }
}
