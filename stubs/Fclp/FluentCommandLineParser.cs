// Stand-in for the FluentCommandLineParser package (namespace Fclp), which no package registry
// here serves: only the members that Program.cs calls, written from those calls.
// -abc is -a -b -c; --name is a long option and a bare -- the option set up with As(""). A bool
// option is set true, or takes a following "true" or "false"; any other option takes the next
// argument, converted to the property's type (string, int, long, an enum by name or number).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Fclp
{
    public interface ICommandLineParserResult
    {
        bool HasErrors { get; }
        string ErrorText { get; }
    }

    public class CommandLineOption
    {
        internal PropertyInfo Property;
        internal string Name;
        internal object Default;
        internal bool HasDefault;

        public CommandLineOption As(char name)
        {
            return As(name.ToString());
        }

        public CommandLineOption As(string name)
        {
            Name = name;
            return this;
        }

        public CommandLineOption SetDefault(object value)
        {
            Default = value;
            HasDefault = true;
            return this;
        }
    }

    public class FluentCommandLineParser<T> where T : new()
    {
        private class ParserResult : ICommandLineParserResult
        {
            public bool HasErrors { get; set; }
            public string ErrorText { get; set; }
        }

        private readonly List<CommandLineOption> options = new List<CommandLineOption>();

        public T Object { get; } = new T();

        public CommandLineOption Setup<TProperty>(Expression<Func<T, TProperty>> property)
        {
            var option = new CommandLineOption { Property = (PropertyInfo)((MemberExpression)property.Body).Member };
            options.Add(option);
            return option;
        }

        /// <summary>
        /// Options not given take their default. An unknown option, a missing or bad value, or a
        /// stray argument is an error.
        /// </summary>
        public ICommandLineParserResult Parse(string[] args)
        {
            var errors = new List<string>();
            foreach (var option in options.Where(o => o.HasDefault))
                option.Property.SetValue(Object, option.Default);

            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                var names = arg.StartsWith("--") ? new[] { arg.Substring(2) }
                    : arg.StartsWith("-") && arg.Length > 1 ? arg.Substring(1).Select(c => c.ToString()).ToArray()
                    : null;
                if (names == null)
                    errors.Add("Unexpected argument: " + arg);
                foreach (var name in names ?? new string[0])
                {
                    var option = options.FirstOrDefault(o => o.Name == name);
                    var type = option?.Property.PropertyType;
                    if (option == null)
                        errors.Add(string.Format("Unknown option '{0}' in '{1}'", name, arg));
                    else if (type == typeof(bool))
                    {
                        var value = true;
                        if (i + 1 < args.Length && bool.TryParse(args[i + 1], out var given))
                        {
                            value = given;
                            i++;
                        }
                        option.Property.SetValue(Object, value);
                    }
                    else if (i + 1 >= args.Length)
                        errors.Add(string.Format("Option '{0}' needs a value", arg));
                    else
                    {
                        var text = args[++i];
                        try
                        {
                            option.Property.SetValue(Object, type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
                        }
                        catch (Exception)
                        {
                            errors.Add(string.Format("Option '{0}' cannot take the value '{1}'", arg, text));
                        }
                    }
                }
            }
            return new ParserResult { HasErrors = errors.Count > 0, ErrorText = string.Join(Environment.NewLine, errors) };
        }
    }
}
