using System;
using System.IO;
using DalbeNia.BooruClient.Enums;

namespace DalbeNia.BooruClient
{
    /// <summary>
    /// Contains various static methods for information maniuplation
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Attempts to replace url's extension with newExtension
        /// </summary>
        /// <param name="url"> The url to replace its extension on </param>
        /// <param name="newExtension"> The extension to use to replace url's one, starting by a point (like ".x" for ".txt" extension) </param>
        public static string ReplaceExtension(string url, string newExtension)
        {
            // Path.ChangeExtension works on the whole string, so a query part after the file name
            // is treated as part of the extension. A dot is added when newExtension lacks one.
            return Path.ChangeExtension(url, newExtension);
        }

        /// <summary>
        /// Attempts to get a complete URL from an incomplete one, using another complete URL to fill the gaps
        /// </summary>
        /// <param name="incompleteURL"> An incomplete URL, to complete through completeURL </param>
        /// <param name="referenceURL"> A reference URL with complete definitions of protocol and FQDN </param>
        /// <param name="switchToProtocol"> An optional argument to replace the used protocol by another one </param>
        /// <returns> A complete URL, built from incompleteURL and completeURL. Null on error. </returns>
        public static string GetCompleteURL(this string incompleteURL, string referenceURL, string? switchToProtocol = null)
        {
            try
            {
                // Absolute links are only upgraded to https when the reference is https, never
                // downgraded.
                if (incompleteURL.StartsWith("http://") || incompleteURL.StartsWith("https://"))
                {
                    if (incompleteURL.StartsWith("http://") && referenceURL.StartsWith("https://"))
                        return "https://" + incompleteURL.Substring("http://".Length);
                    else
                        return incompleteURL;
                }
                string? protocol = null;
                if (referenceURL.IndexOf("http://") != -1)
                {
                    protocol = "http://";
                }
                else if (referenceURL.IndexOf("https://") != -1)
                {
                    protocol = "https://";
                }
                string? FQDN = null;
                if (protocol != null)
                {
                    FQDN = referenceURL.Substring(referenceURL.IndexOf(protocol) + protocol.Length);
                }
                string result = incompleteURL, leftIncompleteURLPart = incompleteURL;
                // If the reference holds no protocol, FQDN stays null and Contains throws. The
                // catch below then makes the method return null.
                if (leftIncompleteURLPart.Contains(FQDN!) && leftIncompleteURLPart.IndexOf("//") != -1 && leftIncompleteURLPart.IndexOf("//") < leftIncompleteURLPart.IndexOf(FQDN!))
                    leftIncompleteURLPart = leftIncompleteURLPart.Substring(leftIncompleteURLPart.IndexOf("//") + "//".Length);
                if (leftIncompleteURLPart.IndexOf("/") != -1)
                    leftIncompleteURLPart = leftIncompleteURLPart.Substring(leftIncompleteURLPart.IndexOf("/") + "/".Length);
                result = protocol + FQDN + "/" + leftIncompleteURLPart;
                if (switchToProtocol != null)
                {
                    result = switchToProtocol + result.Substring(result.IndexOf("://"));
                }
                return result;
            }
            catch (Exception) { }
            // Callers receive null despite the non-nullable return type.
            return null!;
        }

        /// <summary>
        /// Converts a given tag to be formatted like a BooruNav tag
        /// </summary>
        /// <param name="tag"> The tag to format </param>
        /// <returns> The booru tag, formatted for BooruNav display </returns>
        public static string ToBooruNavTagFormat(this string tag)
        {
            // ToLower uses the current culture, so results can differ by device locale.
            return tag.Replace("_", " ").ToLower();
        }

        internal static Booru.Enums.TagType ToBooruNavType(this DanbooruCategoryType type)
        {
            // Categories without a mapping, including any cast number outside the enum, become
            // Unknown.
            return type switch
            {
                DanbooruCategoryType.General => Booru.Enums.TagType.General,
                DanbooruCategoryType.Artist => Booru.Enums.TagType.Artist,
                DanbooruCategoryType.Copyright => Booru.Enums.TagType.Copyright,
                DanbooruCategoryType.Character => Booru.Enums.TagType.Character,
                DanbooruCategoryType.Metadata => Booru.Enums.TagType.Metadata,
                _ => Booru.Enums.TagType.Unknown,
            };
        }

        internal static Booru.Enums.TagType ToBooruNavType(string type)
        {
            // Numeric strings are treated as Danbooru category ids and take the enum mapping
            // above. Only the listed lowercase names are matched otherwise.
            if (int.TryParse(type, out int typeId))
            {
                return ToBooruNavType((DanbooruCategoryType)typeId);
            }
            return type switch
            {
                "tag" => Booru.Enums.TagType.General,
                "artist" => Booru.Enums.TagType.Artist,
                "copyright" => Booru.Enums.TagType.Copyright,
                "character" => Booru.Enums.TagType.Character,
                "metadata" => Booru.Enums.TagType.Metadata,
                "species" => Booru.Enums.TagType.Species,
                _ => Booru.Enums.TagType.Unknown
            };
        }

        /// <summary>
        /// Sanitizes a given string by replacing invalid characters by underscores
        /// </summary>
        /// <param name="originalName"> The string to be sanitized </param>
        /// <returns> <paramref name="originalName"/>, with invalid characters replaced </returns>
        public static string ToValidFolderName(string originalName)
        {
            // Each run of invalid characters is split on and rejoined with '_'. For example, "a/b"
            // becomes "a_b", and an empty string stays empty.
            return String.Join("_", originalName.Split(Path.GetInvalidFileNameChars()));
        }
    }
}
