/*
 * Holds a tag suggestion result and lets its tag list travel as one compact string. The TagString
 * getter encodes Tags, and its setter rebuilds Tags from such a string, replacing the whole array.
 */
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace DalbeNia.Booru.Models.ApiServices
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class TagSuggestionsResponse
    {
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
                        if (str.Length > 0)
                        {
                            // Entries are joined as "type:text" with 'I' between them, so two tags
                            // of types 1 and 2 give "1:fooI2:bar".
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
                if (!string.IsNullOrEmpty(value))
                {
                    string[] tagStrArr = value.Split('I');
                    foreach (string tagStr in tagStrArr)
                    {
                        // Only the first ':' splits the entry, so the text after it is kept whole
                        // and may itself contain ':'. A piece without a type is the rest of the
                        // previous tag's text, cut at an 'I' of its own.
                        divider = tagStr.IndexOf(':');
                        // The check divider > 0 rejects pieces that start with ':' or have no ':'.
                        // The prefix must parse as an int, and the cast keeps that value even if
                        // it names no TagType.
                        if (divider > 0 && int.TryParse(tagStr[..divider], out int type))
                        {
                            tags.Add(new TagInfoDefinition()
                            {
                                Type = (TagType)type,
                                Text = tagStr[(divider + 1)..]
                            }
                            );
                        }
                        else if (tags.Count > 0)
                        {
                            // This puts back the 'I' that the split removed. A typeless piece that
                            // arrives before any tag exists is dropped instead.
                            tags[^1].Text += "I" + tagStr;
                        }
                    }
                }


                // A null or empty value leaves Tags as an empty array, not null.
                Tags = tags.ToArray();
                tags.Clear();
                tags = null;
            }
        }


        [JsonProperty("fo")]
        internal bool FoundOptimal { get; set; }

        [JsonProperty("t")]
        internal TagInfoDefinition[] Tags { get; set; } = new TagInfoDefinition[0];
    }
}
