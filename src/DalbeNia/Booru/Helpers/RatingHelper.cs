/*
 * Turns rating data given as a letter string, a tag list or an integer into a Rating. The tag path
 * reads the BooruNav.State local settings tags, so its result depends on that shared state at call
 * time.
 */
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using System.Collections.Generic;

namespace DalbeNia.Booru.Helpers
{
    internal static class RatingHelper
    {
        internal static Rating FromString(this string str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return Rating.Unknown;
            }
            // Only the first non-blank character counts, in either case, so "  explicit" gives
            // Explicit.
            switch (str.TrimStart()[0])
            {
                case 'G':
                case 'g':
                    return Rating.General;
                case 'S':
                case 's':
                    return Rating.Safe;
                case 'Q':
                case 'q':
                    return Rating.Questionable;
                case 'E':
                case 'e':
                    return Rating.Explicit;
                default:
                    return Rating.Unknown;
            }
        }

        internal static Rating FromDerpiboooruTags(IEnumerable<TagReference> tags)
        {
            if (tags != null)
            {
                foreach (TagReference tagDef in tags)
                {
                    // This pass runs first, so the first grim tag met decides even when a rating
                    // tag is also present.
                    switch (tagDef.Text)
                    {
                        case "semi-grimdark":
                        case "grimdark":
                        case "grotesque":
                            foreach (string blockTag in BooruNav.State.SettingsSet.LocalSettings.Tags)
                            {
                                if (tagDef.Text.Equals(blockTag))
                                {
                                    return Rating.Explicit;
                                }
                            }

                            // If that tag is not in the local tag list, the result is Unknown at
                            // once and later tags are not read.
                            return Rating.Unknown;

                    }
                }

                // In the second pass the first recognised rating tag in list order decides, and
                // "suggestive" counts the same as "questionable".
                foreach (TagReference tagDef in tags)
                {
                    switch (tagDef.Text)
                    {
                        case "safe":
                            return Rating.Safe;
                        case "questionable":
                        case "suggestive":
                            return Rating.Questionable;
                        case "explicit":
                            return Rating.Explicit;
                    }
                }
            }

            return Rating.Unknown;
        }
        internal static Rating FromInt(int rating)
        {
            // This is a plain cast, so any int converts, including values with no named Rating
            // member.
            return (Rating)rating;
        }
    }
}
