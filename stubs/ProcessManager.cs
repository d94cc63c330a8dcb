// Host stand-in: the host's process runner. A process is a public static method "Class.Method" of a loaded
// plug-in, called as the host calls it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using OBRIVIA.Objects;
using OBRIVIA.Security;
using OBRIVIA.Utilities.General;

namespace OBRIVIA.Processing
{
    public class KeyValuePairs
    {
        public KeyValuePairs(string key, object value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }

        public object Value { get; }
    }

    public class ProcessManager
    {
        readonly string process;
        readonly ConfToken token;

        public ProcessManager(string process, ConfToken token)
        {
            this.process = process;
            this.token = token;
        }

        public class ProcessHelper
        {
            public bool Success { get; set; }

            public Exception LastException { get; set; }

            public ConfToken ConfToken { get; set; }

            public string JSCode { get; set; }
        }

        public class FormAction
        {
            public string PropertyName { get; set; }

            public bool changeSQL { get; set; }

            public string newSQL { get; set; }

            public List<BaseCollection> newSqlItems { get; set; }

            public bool changeValue { get; set; }

            public object newValue { get; set; }
        }

        public class FormSender
        {
            public EntityObject Entity { get; set; }

            public string ObjectName { get; set; }

            public BaseCollection FormValues { get; set; }
        }

        // The stand-in runs the process at once, whatever "wait" asks.
        public ProcessHelper run(EntityObject entity, ref KeyValuePairs[] parameters, bool wait)
        {
            var ret = new ProcessHelper { ConfToken = token };
            try
            {
                Call(process, entity, parameters, ref ret);
            }
            catch (Exception ex)
            {
                ret.Success = false;
                ret.LastException = ex;
            }
            return ret;
        }

        // Values bind to the method's parameters by name; the others go to the record's columns and the form's
        // values. The record, the ProcessHelper and a FormSender go to parameters of their types.
        public static object Call(string process, EntityObject entity, KeyValuePairs[] values, ref ProcessHelper ret)
        {
            string[] name = process.Split('.');
            MethodInfo method = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("OBRIVIA." + name[0])).FirstOrDefault(t => t != null)?.GetMethod(name[1])
                                ?? throw new MissingMethodException("No process " + process);
            ParameterInfo[] parameters = method.GetParameters();
            var sender = new FormSender { Entity = entity, ObjectName = entity.Name, FormValues = new BaseCollection() };
            foreach (KeyValuePairs value in values.Where(v => !parameters.Any(p => p.Name.Equals(v.Key, StringComparison.OrdinalIgnoreCase))))
            {
                entity[value.Key] = sender.FormValues[value.Key] = value.Value;
            }
            ProcessHelper helper = ret;
            object[] args = parameters.Select(p =>
            {
                Type type = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
                if (type == typeof(EntityObject)) return entity;
                if (type == typeof(ProcessHelper)) return helper;
                if (type == typeof(FormSender)) return sender;
                return values.Where(v => v.Key.Equals(p.Name, StringComparison.OrdinalIgnoreCase)).Select(v => Convert.ChangeType(v.Value, type)).FirstOrDefault();
            }).ToArray();
            object result = method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, args, null);
            ret = args.OfType<ProcessHelper>().FirstOrDefault() ?? ret;
            return result;
        }
    }
}
