namespace SimpleTemplateTypeProvider
{
    /// <summary>
    /// The object a provided template type builds: the template with each placeholder replaced by
    /// the value given for its hole's name. The quotation in TemplateQuotation calls the
    /// constructor with the template, the hole names and one value per hole, in that order.
    /// </summary>
    [System.Serializable]
    public class Templated
    {
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal readonly string text;

        public Templated(string template, string[] holes, string[] values)
        {
            var dictionary = new System.Collections.Generic.Dictionary<string, string>();
            for (var i = 0; i < holes.Length; i++)
            {
                dictionary[holes[i]] = values[i];
            }
            text = TemplateProviderInternals.TemplateFileWatching.PlaceholderRegex.Replace(template, new System.Text.RegularExpressions.MatchEvaluator(new HoleFiller(dictionary).Invoke));
        }

        /// <summary>The template with every placeholder filled.</summary>
        public string Text => text;

        /// <summary>
        /// Looks a match's hole name up among the given values; a name with no value fails with
        /// the lookup's own KeyNotFoundException.
        /// </summary>
        [System.Serializable]
        internal sealed class HoleFiller
        {
            public System.Collections.Generic.Dictionary<string, string> values;

            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal HoleFiller(System.Collections.Generic.Dictionary<string, string> values)
            {
                this.values = values;
            }

            internal string Invoke(System.Text.RegularExpressions.Match match)
            {
                return values[match.Groups[1].Value];
            }
        }
    }
}
