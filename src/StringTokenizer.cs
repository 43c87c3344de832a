using System;
using System.Collections.Generic;

namespace Planet
{
    /// <summary>
    /// Splits a string on any of the delimiter characters into trimmed tokens; tokens that trim to
    /// empty are dropped. A null command throws on its first Length check.
    /// </summary>
    public class StringTokenizer
    {
        List<string> TokenList = new List<string>();

        //Constructors

        public StringTokenizer(string command, char[] delim, bool returnTokens)
        {
            TokenList.Clear();
            // Each pass consumes either one delimiter or the text up to the next one. With
            // returnTokens, "a, b" split on ',' gives "a", "," and "b".
            while (command.Length != 0)
            {
                int index = command.IndexOfAny(delim);
                if (index == -1) { index = command.Length; }

                string token;
                if (index == 0)
                {
                    // is a delim
                    if (returnTokens)
                    {
                        token = Lib.Left(command, 1).Trim();
                        if (token != "")
                        {
                            TokenList.Add(token);
                        }
                    }
                    command = command.Substring(1);
                }
                else
                {
                    // not a delim
                    token = Lib.Left(command, index).Trim();
                    if (token != "")
                    {
                        TokenList.Add(token);
                    }
                    command = command.Substring(index);
                }
            }
        }

        //Properties

        //Count- public integer no parameters
        public int Count { get { return TokenList.Count; } }

        //MoreTokens- public bool no params
        public bool MoreTokens { get { return (TokenList.Count != 0); } }

        //Methods

        //nextToken- public string no params
        public string nextToken()
        {
            // Throws when no tokens remain, so check MoreTokens first. Remove takes the first
            // equal string, which is this one at index 0.
            string s = TokenList[0];
            TokenList.Remove(s);
            return s;
        }

        //GetToken- public string no params
        public string GetToken()
        {
            return TokenList[0];
        }

        //GetToken- public string int params
        public string GetToken(int Index)
        {
            return TokenList[Index];
        }

        //SetToken- public void params int string
        public void SetToken(int Index, string Value)
        {
            TokenList[Index] = Value;
        }
    }
}
