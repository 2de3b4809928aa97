using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace DalbeNia.Booru.Models.ApiServices
{
    /// <summary>
    /// Only members marked JsonProperty are serialized, so the tags are written under both "ts" and
    /// "t".
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class TagSuggestionsResponse
    {
        /// <summary>
        /// The compact form joins entries with 'I', each as "type number:text". For example, type 3
        /// "cat" followed by type 0 "dog" gives "3:catI0:dog".
        /// </summary>
        [JsonProperty(PropertyName = "ts")]
        public string TagString
        {
            get
            {
                StringBuilder str = new StringBuilder();
                if (Tags != null)
                {
                    foreach (TagInfoDefinition currentTag in Tags)
                    {
                        // The separator goes only between entries, so a single tag has no 'I'.
                        if (str.Length > 0)
                        {
                            str.Append('I');
                        }
                        str.Append((int)currentTag.Type);
                        str.Append(':');
                        str.Append(currentTag.Text);
                    }
                }
                return str.ToString();
            }
            set
            {
                List<TagInfoDefinition> tags = new List<TagInfoDefinition>();
                int divider = 0;
                // A null or empty value leaves Tags as an empty array, never null.
                if (!string.IsNullOrEmpty(value))
                {
                    List<string> tagStrArr = SplitEntries(value);
                    foreach (string tagStr in tagStrArr)
                    {
                        // Only the first ':' splits the entry, so the text after it is kept whole
                        // and may itself contain ':'.
                        divider = tagStr.IndexOf(':');
                        tags.Add(new TagInfoDefinition()
                        {
                            Type = (TagType)int.Parse(tagStr[..divider]),
                            Text = tagStr[(divider + 1)..]
                        }
                        );
                    }
                }


                Tags = tags.ToArray();
                tags.Clear();
                tags = null;
            }
        }


        /// <summary>
        /// Splits the compact form at each 'I' that is followed by a type number and ':', so an 'I'
        /// inside the text of a tag stays part of that text.
        /// </summary>
        private static List<string> SplitEntries(string value)
        {
            List<string> parts = new List<string>();
            int start = 0;
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] != 'I')
                {
                    continue;
                }
                int j = i + 1;
                if (j < value.Length && value[j] == '-')
                {
                    j++;
                }
                int digitsStart = j;
                while (j < value.Length && value[j] >= '0' && value[j] <= '9')
                {
                    j++;
                }
                if (j > digitsStart && j < value.Length && value[j] == ':')
                {
                    parts.Add(value[start..i]);
                    start = i + 1;
                }
            }
            parts.Add(value[start..]);
            return parts;
        }

        [JsonProperty("fo")]
        internal bool FoundOptimal { get; set; }

        [JsonProperty("t")]
        internal TagInfoDefinition[] Tags { get; set; } = new TagInfoDefinition[0];
    }
}
