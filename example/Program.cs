// The host's part: opens the database, loads the record, loads the plug-in and calls one of its jobs as the
// host does, then prints what came back.
// dotnet run --project example -- <database file> <Class.Method> <table> [<where or key>] [name=value ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using OBRIVIA.Data;
using OBRIVIA.Objects;
using OBRIVIA.Processing;
using OBRIVIA.Security;

var rest = args.Skip(3).ToList();
string where = rest.Count > 0 && !Regex.IsMatch(rest[0], @"^\w+=") ? rest[0] : "";
var values = rest.Skip(where == "" ? 0 : 1).Select(a => a.Split('=', 2)).Select(p => new KeyValuePairs(p[0], p[1])).ToArray();

DataManager.Open(args[0]);
var token = new ConfToken(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), "documents"));
var entity = new EntityObject(args[2], where, token) { CanInsert = true };
var ret = new ProcessManager.ProcessHelper { ConfToken = token };
Assembly.Load("Program");
try
{
    object result = ProcessManager.Call(args[1], entity, values, ref ret);
    Console.WriteLine("Success: " + ret.Success);
    Console.WriteLine("Cause: " + ret.LastException?.Message);
    Console.WriteLine("JSCode: " + ret.JSCode);
    if (result is string)
    {
        Console.WriteLine("Returns: " + result);
    }
    foreach (var action in result as IEnumerable<ProcessManager.FormAction> ?? new ProcessManager.FormAction[0])
    {
        Console.WriteLine(action.PropertyName + ": " + (action.newSqlItems != null ? string.Join("; ", action.newSqlItems.Select(i => string.Join(", ", i.Select(p => p.Key + "=" + p.Value))))
                                                        : action.changeSQL ? action.newSQL : action.newValue));
    }
}
catch (Exception ex)
{
    Console.WriteLine("Thrown: " + ex.Message);
}
