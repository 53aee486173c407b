using System;
using System.Collections.Generic;

namespace JalveraAccessNotifier
{
    public class Global
    {
        public static bool CanShowWhiteboard;
        public static bool isAppExit = false;

        /// <summary>
        /// Reads arguments of the form key=value. An argument with no '=' is skipped, and when
        /// there are several, only the text between the first and second '=' is kept.
        /// </summary>
        public static void LoadFromArgs(string[] args)
        {
            Dictionary<string, string> newDictionary = new Dictionary<string, string>();
            foreach (string argumentPart in args)
            {
                string[] valuePair = argumentPart.Split(new char[] { '=' });
                if (valuePair.Length > 1)
                {
                    string key = valuePair[0];
                    string value = valuePair[1];
                    newDictionary[key] = value;
                }
            }
            try
            {
                if (newDictionary.ContainsKey("enableWhiteboard"))
                {
                    // Convert.ToBoolean accepts "true" or "false" in any case. Any other text
                    // throws here and leaves CanShowWhiteboard as it was.
                    CanShowWhiteboard = Convert.ToBoolean(newDictionary["enableWhiteboard"]);
                }
            }
            catch
            {

            }
        }
    }
}
