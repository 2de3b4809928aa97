/*
 * Decides whether posts and tag texts may be shown while the super safe mode is on. Initialize
 * fills three built-in word lists, and PostInitialize stores per-site filter definitions and marks
 * the manager ready; the public checks combine both sources. A post must be rated Safe or General,
 * must not exceed a site's post id limit when one is set, and none of its tags may match a site
 * list or a built-in list. A tag text is checked against its tag type and the same kinds of lists,
 * plus the lists marked searchable. With the mode off, posts whose id is on the site's forbidden
 * list are still dropped, while every tag passes.
 */
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Interfaces;
using DalbeNia.Booru.Models;
using System.Linq;
using BooruNav.Models;

namespace BooruNav.Services
{
    /// <summary>
    /// Służy do filtrowania zawartości podczas super safe mode
    /// </summary>
    static class SuperSafeFilterManager
    {
        /// <summary>
        /// Set only by PostInitialize; none of the checks in this class read it.
        /// </summary>
        static internal bool IsReady { get; private set; }
        /// <summary>
        /// Per-site definitions; stays null until PostInitialize. The tag check skips it while it
        /// is null or empty, but GetSuperSafeFilterDefinitionFor reads it without that guard.
        /// </summary>
        static internal SuperSafeFilterDataDefinition[] SuperSafeFilterData { get; private set; }
        #region Danbooru tag lists
        /// <summary>
        /// Exact lists match a whole tag, or a prefix of the tag that ends at a space, while
        /// approximate lists match any substring. Initialize sorts each list, but every scan is
        /// linear, so the order only changes which entry hits first, not the result.
        /// </summary>
        static string[] forbiddenExactTags;
        static string[] forbiddenApproximateTags;
        /// <summary>
        /// Searchable lists are applied only when checking a single tag text, never to a post's
        /// tags.
        /// </summary>
        static string[] forbiddenSearchableApproximateTags;
        #endregion
        /// <summary>
        /// Must run before any check; until then the three lists are null and the built-in pass in
        /// both public checks rejects nothing.
        /// </summary>
        static internal void Initialize()
        {
            #region Danbooru tag lists
            // Built-in exact list, applied for every site on top of that site's own lists; each
            // Initialize call builds a fresh sorted array.
            forbiddenExactTags = new[]
            {
                "sample artist 01",
                ".hack",
                ".sin",
                "4chan",
                "anal",
                "anus",
                "areola slip",
                "areolae",
                "armpits",
                "ass grab",
                "ass",
                "balls",
                "bent over",
                "between legs",
                "between thighs",
                "bikini",
                "blowjob",
                "boku no pico",
                "bottomless",
                "bra",
                "breast squeeze",
                "bukkake",
                "bunnysuit",
                "butt crack",
                "cleavage",
                "crease",
                "cum",
                "curvy",
                "sample artist 02",
                "dead",
                "death",
                "decapitated",
                "denim",
                "sample artist 03",
                "downblouse",
                "french kiss",
                "from below",
                "from behind",
                "fundoshi",
                "gag",
                "sample artist 04",
                "hands on own chest",
                "sample artist 05",
                "sample artist 06",
                "sample artist 07",
                "sample artist 08",
                "hip vent",
                "huge breasts",
                "large breasts",
                "leotard",
                "lol comments",
                "loli",
                "sample artist 09",
                "sample artist 10",
                "sample artist 11",
                "mayonnaise",
                "sample artist 12",
                "sample artist 13",
                "micro bikini",
                "middle finger",
                "midriff",
                "miniskirt",
                "sample artist 14",
                "monster musume no iru nichijou",
                "naked apron",
                "navel",
                "no bra",
                "no panties",
                "off shoulder",
                "off-shoulder",
                "sample artist 15",
                "open clothes",
                "oni chichi",
                "sample artist 16",
                "oummer 18",
                "sample artist 17",
                "penis",
                "profanity",
                "prost",
                "pussy",
                "queen's blade",
                "sample artist 18",
                "revealing clothes",
                "sample artist 19",
                "sample artist 20",
                "scat",
                "sex",
                "shirt lift",
                "sample artist 21",
                "shota",
                "sample artist 22",
                "sideboob",
                "skin tight",
                "skindentation",
                "skirt lift",
                "skirt removed",
                "soles",
                "spread legs",
                "strapless leotard",
                "strapless",
                "suicide",
                "tagme",
                "sample artist 23",
                "sample artist 24",
                "topless",
                "torn pantyhose",
                "torn shirt",
                "under boob",
                "undressing",
                "vagina",
                "sample artist 25",
                "watersports",
                "what",
                "wide hips",
                "sample artist 26"
            }.OrderBy(x => x).ToArray();
            // Entries are raw substrings, so their spaces matter. The entry " it " matches the tag
            // "what it is", but it never matches a tag that starts or ends with "it", because the
            // match needs a space on both sides.
            forbiddenApproximateTags = new[]
            {
                "missing",
                " ass",
                " balls",
                " butt",
                " cum",
                "ahegao",
                "anus",
                "areola",
                "baby",
                "backless",
                "bikini",
                "birth",
                "bitch",
                "blood",
                "bondage",
                "boob",
                "blowjob",
                "breast ",
                "breasts",
                "censor",
                "choker",
                "cleavage",
                "clitoris",
                "cock",
                "condom",
                " crease",
                "crotch",
                "cutout",
                "decapit",
                "deepthroat",
                "deep throat",
                "dick",
                "disembodied",
                "domination",
                "ecchi",
                "ejacul",
                "erect",
                "exhib",
                "eyeball",
                "fart",
                "fellati",
                "fetus",
                "fingering",
                "fondl",
                "fuck",
                "gag",
                "gangbang",
                "genital",
                "gore",
                "groin",
                "groping",
                "grot",
                "hentai",
                "incest",
                "innuendo",
                "insertion",
                "interspecies",
                " it ",
                "kneepits",
                "labia",
                "lift",
                "lingerie",
                "loli",
                "masturbation",
                "microskirt",
                "miniskirt",
                "moist",
                "naked",
                "naughty",
                "nazi",
                "nipple",
                "nude",
                "nudist",
                "nudity",
                "onah",
                "oppai",
                "oral",
                "orgasm",
                "orgy",
                "panties",
                "pantyhose pull",
                "pantyshot",
                "panty peek",
                "panty pull",
                "panty strap",
                "pee",
                "penetration",
                "penetrating",
                "penis",
                "piss",
                "playboy",
                "porn",
                "precum",
                "prost",
                "pubic",
                "pubes",
                "pussy",
                "rape",
                "revealing",
                "scalie",
                "see-through",
                "secretion",
                "semen",
                "sex",
                "shota",
                "slut",
                "squeeze",
                "squiggle",
                "stripper",
                "suck",
                "sugg",
                "sweater dress",
                "swimsuit",
                "thigh",
                "tit ",
                "tits",
                "torn",
                "torture",
                "underwear",
                "undressed",
                "unusual",
                "upskirt",
                "veiny",
                "vibrator",
                "violence",
                "virgin",
                "voluptuous",
                "vomit",
                "vulva",
                "whore",
                "yaoi",
                "yuri"
            }.OrderBy(x => x).ToArray();
            // Used only by the tag-text check, so these substrings are not applied to the tags of
            // a post.
            forbiddenSearchableApproximateTags = new[]
            {
                "breast ",
                "breasts",
                "swims"
            }.OrderBy(x => x).ToArray();
            #endregion
        }
        /// <summary>
        /// Stores the given array as it is, and a later call replaces it.
        /// GetSuperSafeFilterDefinitionFor needs this to have run with a non-null array.
        /// </summary>
        static internal void PostInitialize(SuperSafeFilterDataDefinition[] setData)
        {
            SuperSafeFilterData = setData;
            IsReady = true;
        }
        /// <summary>
        /// Returns false on the first hit. Passing null for any list skips that test: the
        /// disabled-mode path uses this to check only ids, and the built-in pass uses it to skip
        /// ids. Tag texts are compared ordinally and case-sensitively.
        /// </summary>
        static bool IsContentAcceptable(ImageDataItem idi, string[] forbiddenApproximateTags, string[] forbiddenExactTags, long[] forbiddenPostsIds)
        {
            if (forbiddenExactTags != null)
            {
                for (int i = 0; i < forbiddenExactTags.Length; i++)
                {
                    // A tag hits when it starts with the entry and either ends there or has a
                    // space right after it. For the entry "denim" (length 5), the tag "denim
                    // shorts" has a space at index 5 and is rejected, while "denims" has 's' there
                    // and passes this test.
                    for (int j = 0; j < idi.Tags.Count; j++)
                        if (idi.Tags.ElementAt(j).Text.StartsWith(forbiddenExactTags.ElementAt(i), System.StringComparison.Ordinal) &&
                            (idi.Tags.ElementAt(j).Text.Length == forbiddenExactTags.ElementAt(i).Length ||
                            (idi.Tags.ElementAt(j).Text.Length > forbiddenExactTags.ElementAt(i).Length && idi.Tags.ElementAt(j).Text[forbiddenExactTags.ElementAt(i).Length] == ' ')))
                            return false;
                }
            }
            if (forbiddenApproximateTags != null)
            {
                for (int i = 0; i < forbiddenApproximateTags.Length; i++)
                    for (int j = 0; j < idi.Tags.Count; j++)
                        if (idi.Tags.ElementAt(j).Text.Contains(forbiddenApproximateTags.ElementAt(i)))
                            return false;
            }
            // Linear membership test over the id array.
            if (forbiddenPostsIds != null)
            {
                if (forbiddenPostsIds.Contains(idi.PostId))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the first definition whose FQDN contains the given value, or null when none
        /// does.
        /// </summary>
        static internal SuperSafeFilterDataDefinition GetSuperSafeFilterDefinitionFor(string fqdn)
        {
            return SuperSafeFilterData.FirstOrDefault(x => x.FQDN.Contains(fqdn));
        }
        static internal bool IsContentAcceptable(ImageDataItem idi, Interfaces.ISuperSafeFilterSettings settings)
        {
            // The site definition comes from the settings object, not from SuperSafeFilterData,
            // and may be null; each use below checks for that.
            var ssfdd = settings.SSFD;
            if (!settings.IsEnabled)
            {
                if (ssfdd != null)
                {
                    if (!IsContentAcceptable(idi, null, null, ssfdd.ForbiddenPostsIds))
                        return false;
                }
                return true;
            }
            // Only posts rated Safe (or General, the four-level scheme's safest) can pass. This is
            // checked before any tag scan because it is the cheapest test.
            if (idi.Rating != Rating.Safe && idi.Rating != Rating.General)
                return false;
            if (ssfdd != null)
            {
                // -1 switches the limit off. Otherwise, with a limit of 5000, post 5001 is
                // rejected and post 5000 passes.
                if (ssfdd.DontTrustPostsAfterId != -1)
                {
                    if (idi.PostId > ssfdd.DontTrustPostsAfterId)
                        return false;
                }
                if (!IsContentAcceptable(idi, ssfdd.ForbiddenApproximateTags, ssfdd.ForbiddenExactTags, ssfdd.ForbiddenPostsIds))
                    return false;
            }
            // The built-in lists apply to every site. Ids are skipped here because only site
            // definitions carry them.
            if (!IsContentAcceptable(idi, forbiddenApproximateTags, forbiddenExactTags, null))
                return false;
            return true;
        }
        /// <summary>
        /// Uses the same whole-word-prefix and substring matching as the post check, applied to one
        /// text against four optional lists; null lists are skipped and the first hit returns
        /// false.
        /// </summary>
        static bool IsTagAcceptable(string text, string[] forbiddenApproximateTags, string[] forbiddenExactTags, string[] forbiddenSearchableApproximateTags, string[] forbiddenSearchableExactTags)
        {
            if (forbiddenExactTags != null)
            {
                for (int i = 0; i < forbiddenExactTags.Length; i++)
                    if (text.StartsWith(forbiddenExactTags.ElementAt(i), System.StringComparison.Ordinal) &&
                        (text.Length == forbiddenExactTags.ElementAt(i).Length ||
                        (text.Length > forbiddenExactTags.ElementAt(i).Length && text[forbiddenExactTags.ElementAt(i).Length] == ' ')))
                        return false;
            }
            if (forbiddenApproximateTags != null)
            {
                for (int i = 0; i < forbiddenApproximateTags.Length; i++)
                    if (text.Contains(forbiddenApproximateTags.ElementAt(i)))
                        return false;
            }
            if (forbiddenSearchableExactTags != null)
            {
                for (int i = 0; i < forbiddenSearchableExactTags.Length; i++)
                    if (text.StartsWith(forbiddenSearchableExactTags.ElementAt(i), System.StringComparison.Ordinal) &&
                        (text.Length == forbiddenSearchableExactTags.ElementAt(i).Length ||
                        (text.Length > forbiddenSearchableExactTags.ElementAt(i).Length && text[forbiddenSearchableExactTags.ElementAt(i).Length] == ' ')))
                        return false;
            }
            if (forbiddenSearchableApproximateTags != null)
            {
                for (int i = 0; i < forbiddenSearchableApproximateTags.Length; i++)
                    if (text.Contains(forbiddenSearchableApproximateTags.ElementAt(i)))
                        return false;
            }
            return true;
        }
        /// <summary>
        /// Unlike the post check, disabled mode lets every tag through, and the site definition is
        /// looked up in SuperSafeFilterData by settings.Fqdn instead of being taken from
        /// settings.SSFD.
        /// </summary>
        static internal bool IsTagAcceptable(string text, TagType type, Interfaces.ISuperSafeFilterSettings settings)
        {
            if (!settings.IsEnabled)
                return true;
            // Bitwise test, so a type that combines Questionable with other flags is also
            // rejected, before any text matching.
            if ((type & TagType.Questionable) != 0)
                return false;
            if (SuperSafeFilterData != null && SuperSafeFilterData.Length > 0)
            {
                var ssfdd = SuperSafeFilterData.FirstOrDefault(x => x.FQDN.Contains(settings.Fqdn));
                if (ssfdd != null)
                {
                    if (!IsTagAcceptable(text, ssfdd.ForbiddenApproximateTags, ssfdd.ForbiddenExactTags, ssfdd.ForbiddenSearchableApproximateTags, ssfdd.ForbiddenSearchableExactTags))
                        return false;
                }
            }
            // The built-in pass includes the built-in searchable approximate list but passes no
            // searchable exact list, since this class defines none.
            if (!IsTagAcceptable(text, forbiddenApproximateTags, forbiddenExactTags, forbiddenSearchableApproximateTags, null))
                return false;
            return true;
        }
    }
}
