/*
 * Checks that a loader configuration file holds the exact entry-point and chainloader settings
 * shown in InitialConfiguration. Verify reads the file as strict UTF-8 and passes the text to
 * VerifyText. VerifyText parses INI-style sections and keys, rejects malformed or duplicate
 * entries, and compares four recorded values through Match. BoundMethod only holds the arguments
 * given to its constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GarvaRel.EndlessSpace2
{
    internal static class Bootstrap
    {
        internal const string InitialConfiguration=
            "[Preloader.Entrypoint]\n" +
            "Assembly = Assembly-CSharp.dll\n" +
            "Type = EndlessSpace2Application\n" +
            "Method = Awake\n\n" + "[Chainloader]\n" +
            "HideManagerGameObject = true\n";

        /// <summary>
        /// Any failure, whether a missing file, a read error or invalid UTF-8, is caught and
        /// returned as false rather than thrown.
        /// </summary>
        internal static bool Verify(string path)
        {
            try
            {
                byte[] b=File.ReadAllBytes(path);
                // Invalid UTF-8 throws and fails verification.
                string text=new UTF8Encoding(false,true).GetString(b);
                return VerifyText(text);
            }
            catch { return false; }
        }

        internal static bool VerifyText(string text)
        {
            if(text == null) return false;
            Dictionary<string,HashSet<string>> keys=
                new Dictionary<string,HashSet<string>>(
                    StringComparer.Ordinal);
            Dictionary<string,string> values=
                new Dictionary<string,string>(StringComparer.Ordinal);
            string section=null;
            // Splitting on '\r' and '\n' separately turns each CRLF into an extra empty line,
            // which the blank-line check skips.
            string[] lines=text.Split(new[]{'\r','\n'},
                StringSplitOptions.None);
            foreach(string raw in lines)
            {
                // Trim does not remove a BOM; a line-start BOM
                // would otherwise change the key.
                string line=raw.Trim().TrimStart('\uFEFF');
                if(line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                if(line[0] == '[')
                {
                    // Rejects "[]" and any header not closed on the same line; a repeated section
                    // name, or one with spaces inside the brackets, fails the whole file.
                    if(line.Length < 3 || line[line.Length-1] != ']')
                        return false;
                    section=line.Substring(1,line.Length-2);
                    if(section.Length == 0 || section != section.Trim() ||
                        keys.ContainsKey(section)) return false;
                    keys.Add(section,new HashSet<string>(
                        StringComparer.Ordinal));
                    continue;
                }
                int eq=line.IndexOf('=');
                // A key line before any header, with no '=', or starting with '=' fails; for
                // "Method = Awake", eq is 7, the key is "Method" and the value is "Awake".
                if(section == null || eq <= 0) return false;
                string key=line.Substring(0,eq).Trim();
                if(key.Length == 0 || !keys[section].Add(key)) return false;
                string value=line.Substring(eq+1).Trim();
                // Keys in other sections are only checked for duplicates; values are kept only for
                // the two sections Match reads, stored under "section/key".
                if(section == "Preloader.Entrypoint" ||
                    section == "Chainloader")
                    values[section+"/"+key]=value;
            }
            return Match(values,"Preloader.Entrypoint/Assembly",
                    "Assembly-CSharp.dll") &&
                Match(values,"Preloader.Entrypoint/Type",
                    "EndlessSpace2Application") &&
                Match(values,"Preloader.Entrypoint/Method","Awake") &&
                Match(values,"Chainloader/HideManagerGameObject","true");
        }

        /// <summary>
        /// Uses ordinal equality, so "True" or a missing key fails.
        /// </summary>
        static bool Match(Dictionary<string,string> d,string k,string value)
        {
            string actual;
            return d.TryGetValue(k,out actual) && actual == value;
        }
    }

    /// <summary>
    /// Stores the constructor arguments as given; the parameter order differs from the field order,
    /// so Id is the fifth argument and Mvid the seventh.
    /// </summary>
    internal sealed class BoundMethod
    {
        internal string Assembly,Type,Key,Shape,Mvid,Signature,EH;
        internal int Id;
        internal int[] Offsets;
        internal BoundMethod(string a,string t,string k,string s,int id,int[] o,
                             string mv,string sig,string eh)
        {
            Assembly=a;Type=t;Key=k;Shape=s;Id=id;
            Offsets=o;Mvid=mv;Signature=sig;EH=eh;
        }
    }
}
