/*
 * Splits one command-line argument into its switch prefix, name and optional value, and matches
 * that name against option names.
 */
using System;

namespace CmnGeneral
{
    public static class _CommandLineExtensions
    {
        [Flags]
        public enum SWITCH_TYPE { NONE = 0x0, SLASH = 0x1, DASH = 0x2, DOUBLE_DASH = 0x3 };

        public class ArgumentInfo
        {
            public string Name { get; set; }
            public SWITCH_TYPE SwitchType { get; set; }
            public string Value { get; set; }

            public ArgumentInfo()
            {
                Name = null;
                SwitchType = SWITCH_TYPE.NONE;
                Value = null;
            }

            /// <summary>
            /// "--" is tested before "-" so a double dash is not read as a dash switch. Examples:
            /// "--out=a=b" gives DOUBLE_DASH, Name "out", Value "a=b" (split at the first '=');
            /// "/x=" gives Value ""; "file.txt" gives NONE with a null Value.
            /// </summary>
            public ArgumentInfo(string arg)
            {
                if (arg.StartsWith("--"))
                {
                    SwitchType = SWITCH_TYPE.DOUBLE_DASH;
                    arg = arg.Remove(0, 2);
                }
                else if (arg.StartsWith("-"))
                {
                    SwitchType = SWITCH_TYPE.DASH;
                    arg = arg.Remove(0, 1);
                }
                else if (arg.StartsWith("/"))
                {
                    SwitchType = SWITCH_TYPE.SLASH;
                    arg = arg.Remove(0, 1);
                }
                else
                    SwitchType = SWITCH_TYPE.NONE;
                int equalPos = arg.IndexOf('=');
                if (equalPos >= 0)
                {
                    Name = arg.Substring(0, equalPos);
                    Value = arg.Remove(0, equalPos + 1);
                }
                else
                {
                    Name = arg;
                    Value = null;
                }
            }

            /// <summary>
            /// Compares only Name, with invariant culture rules, ignoring case unless asked not to.
            /// </summary>
            public bool IsMatch(string optionName, bool bCaseSensitive = false)
            {
                return string.Compare(Name, optionName, bCaseSensitive ? StringComparison.InvariantCulture : StringComparison.InvariantCultureIgnoreCase) == 0;
            }
        }

    }
}
