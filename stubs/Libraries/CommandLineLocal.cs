// Stand-in for the maker's CommandLineLocal library: the option attribute and the least parser that fills an options object from it.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace CommandLineLocal
{
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public OptionAttribute(char shortName, string longName)
        {
            ShortName = shortName.ToString();
            LongName = longName;
        }

        public OptionAttribute(string longName)
        {
            LongName = longName;
        }

        public string ShortName { get; }
        public string LongName { get; }
        public object DefaultValue { get; set; }
        public string HelpText { get; set; }
        public bool Required { get; set; }
    }

    public static class Parser
    {
        // Fills each [Option] property: -x is a short name, --name a long one, a bool option is a flag and any other takes the next word.
        // Returns the error, or null when the whole command line was understood.
        public static string ParseArguments(string[] args, object options)
        {
            var properties = options.GetType().GetProperties()
                .Select(property => (Property: property, Option: property.GetCustomAttribute<OptionAttribute>()))
                .Where(pair => pair.Option != null)
                .ToList();
            foreach (var (property, option) in properties.Where(pair => pair.Option.DefaultValue != null))
            {
                property.SetValue(options, Convert.ChangeType(option.DefaultValue, property.PropertyType));
            }

            for (int i = 0; i < args.Length; i++)
            {
                string word = args[i];
                var (property, option) = properties.FirstOrDefault(pair => word == "--" + pair.Option.LongName
                    || (pair.Option.ShortName != null && word == "-" + pair.Option.ShortName));
                if (option == null)
                {
                    return $"Unknown option {word}";
                }

                if (property.PropertyType == typeof(bool))
                {
                    property.SetValue(options, true);
                    continue;
                }

                if (++i == args.Length)
                {
                    return $"Option {word} needs a value";
                }

                try
                {
                    property.SetValue(options, Convert.ChangeType(args[i], property.PropertyType, CultureInfo.InvariantCulture));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    return $"Option {word}: {ex.Message}";
                }
            }

            return null;
        }
    }
}
