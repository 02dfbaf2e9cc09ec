/*
 * Static helpers: a lenient radix parser that stops at the first invalid digit, and a quote
 * doubler for single-quoted strings.
 */
using System;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;
namespace MonadMgrDlls
{
    class HelpClass
    {
        /// <summary>
        /// Lowercases the input, keeps its leading valid digits and returns 0 if there are none;
        /// for example, "1Fz" in radix 16 keeps "1f" and gives 31.
        /// </summary>
        public static long StringToInt64(string s, int nRidx)
        {
            string s1 = s.ToLower();
            string s2 = "";
            for (int i = 0; i < s1.Length; i++)
            {
                if (charToInt(s1[i]) >= nRidx || charToInt(s1[i]) < 0)
                {
                    break;
                }
                s2 += s1[i].ToString();
            }
            return s2.Length == 0 ? 0 : Convert.ToInt64(s2, nRidx);
        }
        static int charToInt(char c)
        {
            if (c < 'a')
            {
                return c - '0';
            }
            else
            {
                return c - 'a' + 10;
            }
        }

        /// <summary>
        /// Each ' becomes '', the escape used inside a single-quoted string.
        /// </summary>
        public static string wrapStringParamer(string param)
        {
            return param.Replace("'", "''");
        }
    }
}
