/*
 * Stand-in for the host game's localization: texts from loaded Localization { en-us { } } nodes,
 * with <<1>>, <<2>>... replaced by the arguments; an unknown key comes back as it is.
 */
using System.Collections.Generic;

namespace KSP.Localization
{
    public static class Localizer
    {
        private static readonly Dictionary<string, string> tags = new Dictionary<string, string>();

        public static void Load(IEnumerable<ConfigNode> localizationNodes)
        {
            tags.Clear();
            foreach (ConfigNode loc in localizationNodes)
                foreach (ConfigNode lang in loc.GetNodes("en-us"))
                    foreach (var v in lang.Values) tags[v.Key] = v.Value;
        }

        public static string Format(string template, params object[] args)
        {
            if (template == null) return null;
            string text = tags.TryGetValue(template, out string found) ? found : template;
            for (int i = 0; i < args.Length; i++) text = text.Replace("<<" + (i + 1) + ">>", System.Convert.ToString(args[i]));
            return text;
        }
    }

    public static class LocalizationExtensions
    {
        /// <summary>Drops a trailing gender mark such as "^N" from a display name.</summary>
        public static string LocalizeRemoveGender(this string text)
        {
            string s = Localizer.Format(text);
            int caret = s.IndexOf('^');
            return caret >= 0 ? s.Substring(0, caret) : s;
        }
    }
}
