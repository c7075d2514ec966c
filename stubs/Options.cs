// Stand-in for the compiler library's option handling, which can't be had here: Mono.Options does the parsing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Burst.Options
{
    public class OptionSet : Mono.Options.OptionSet
    {
    }

    public class OptionException : Mono.Options.OptionException
    {
        public OptionException(string message, string optionName) : base(message, optionName)
        {
        }
    }

    public static class OptionUtil
    {
        public static List<string> ParseSeparated(string name, string value, string separator)
        {
            return value.Split(separator).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        public static string EnumToString<T>() where T : struct, Enum
        {
            return string.Join("|", Enum.GetNames<T>());
        }

        public static T ParseEnum<T>(string name, string value) where T : struct, Enum
        {
            if (Enum.TryParse<T>(value, true, out var result) && Enum.IsDefined(result))
            {
                return result;
            }

            throw new OptionException($"Invalid value `{value}` for option --{name.TrimEnd('=')}. Valid values are <{EnumToString<T>()}>", name);
        }
    }
}
