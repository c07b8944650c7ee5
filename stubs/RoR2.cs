// Stand-in for the game (Risk of Rain 2): only what the plug-in, MSU's stand-in and the example use.
using System;
using System.Collections.Generic;

namespace RoR2
{
    public static class RoR2Application
    {
        // Raised by the host once the game has loaded.
        public static Action onLoadFinished;
    }

    public class Language
    {
        public Language(string name)
        {
            this.name = name;
        }

        public static Language currentLanguage { get; set; }

        public readonly string name;

        // The language's texts as the game shows them, token to text.
        public readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>();
    }
}
