/*
 * Classifies booru tag strings by type and offers tag suggestions from a gzip tag bundle.
 * UpdateTagBundle downloads the bundle into the cache folder, and Initialize decompresses it into
 * an in-memory tagStream plus a three-character tagHints index. FindMatch and FindNextMatch seek
 * into that stream with the index and scan its '_'-delimited records, while IdentifyIfPending and
 * GetAdvancedSuggestionsFor drive them under a lock on tagStream. Callers queue TagReference
 * objects with AddPendingToIdentify; IdentifyIfPending then writes back each Type and runs
 * registered callbacks once the queue is empty. The stream-based lookups return early or empty
 * until Initialize has made IsReady true, while GetAdvancedSuggestionsV2 asks a remote suggestion
 * server and AddMissingSeparators regroups a visible tag collection under header entries.
 */
using BooruNav;
using BooruNav.Interfaces;
using BooruNav.Services;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Interfaces;
using DalbeNia.Booru.Models;
using DalbeNia.Booru.Models.ApiServices;
using DalbeNia.Booru.Services.Api;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Extensions;
using DalbeNia.Common.Helpers;
using DalbeNia.Common.Interfaces.AppInfo;
using DalbeNia.Common.Models.AppInfo;
using DalbeNia.Common.Services;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Services;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text;
using BooruNav.Models.Settings;
using Path = System.IO.Path;

namespace DalbeNia.Services.TagIdentifier;

class TagIdentifier : ObservableObject
{
    /// <summary>
    /// Used only by GetAdvancedSuggestionsV2 for its HttpClient and request building; the bundle
    /// download goes through State.AppInfo instead.
    /// </summary>
    private IServiceAppInfo _appInfo;
    /// <summary>
    /// Re-entry guard for Initialize: a second call made while one is running returns at once,
    /// without waiting for the first to finish.
    /// </summary>
    private bool IsInitializing;
    /// <summary>
    /// Makes the first UpdateTagBundle in this instance's lifetime contact the server even when the
    /// stored next-check time is still in the future. It is set only once a server URL was found
    /// for the FQDN.
    /// </summary>
    private bool CheckedAtLeastOnce;
    /// <summary>
    /// Decompressed record area of the bundle. Initialize replaces it wholesale, and every reader
    /// locks on it because the stream position is shared.
    /// </summary>
    private Stream tagStream;
    /// <summary>
    /// Byte count read from the bundle header, used as the initial capacity of the MemoryStream;
    /// FindMatch and FindNextMatch compute their own local scan limit instead.
    /// </summary>
    private long tagStreamLength;

    internal TagIdentifier(IServiceAppInfo appInfo)
    {
        _appInfo = appInfo;
    }

    /// <summary>
    /// Read from State.SettingsSet on every access, so it always follows whichever settings set is
    /// current.
    /// </summary>
    protected ITagIdentifierSettings Settings
    {
        get => State.SettingsSet;
    }

    /// <summary>
    /// The three bundle sources UpdateTagBundle can try. S takes the selected profile's Fqdn, M
    /// takes MacroBooruFQDN and D takes DefaultBooruFQDN, and the fallback runs in that order.
    /// </summary>
    enum TagBundleType
    {
        D,
        M,
        S
    }

    /// <summary>
    /// Checks the bundle server for one source and downloads a new bundle into the cache when its
    /// ETag changed or the file is missing. A source with no server or no bundle falls through to
    /// the next source. It returns true only when a server was reached for some source, and false
    /// when nothing was due, every source was missing, or an exception occurred.
    /// </summary>
    private async Task<bool> UpdateTagBundle(TagBundleType bundleType = TagBundleType.S)
    {
        // Without a selected profile there is nothing to fetch, and no fallback to the other
        // sources is tried.
        if (Settings.IsAnyProfileSelected == false)
        {
            return false;
        }

        try
        {
            string fqdn = string.Empty, etag = string.Empty;
            DateTime persistThreshold = default(DateTime);
            // Each source keeps its own ETag and next-check time in Settings; the local copies
            // chosen here drive the rest of the method.
            switch (bundleType)
            {
                case TagBundleType.S:
                    if (Settings.IsAnyProfileSelected)
                    {
                        fqdn = Settings.Fqdn;
                        etag = Settings.SpecificTBETag;
                        persistThreshold = Settings.SpecificTBTimestamp;
                    }
                    break;
                case TagBundleType.M:
                    fqdn = MacroBooruFQDN;
                    etag = Settings.MacroTBETag;
                    persistThreshold = Settings.MacroTBTimestamp;
                    break;
                case TagBundleType.D:
                    fqdn = DefaultBooruFQDN;
                    etag = Settings.DefaultTBETag;
                    persistThreshold = Settings.DefaultTBTimestamp;
                    break;
            }

            // Network work happens only on the first call or once the stored time has passed;
            // otherwise control drops to the final return false, which here means nothing was due
            // rather than a failure.
            if (!CheckedAtLeastOnce || persistThreshold < DateTime.Now)
            {
                TagBundleRequest bundleRequest = new TagBundleRequest()
                {
                    FQDN = fqdn,
                    TimestampOnly = true
                };

                // The server map is keyed by FQDN. When no server exists, the switch further down
                // schedules the next check and falls back.
                if (Settings.AvailableTagsBundlesServers.TryGetValue(bundleRequest.FQDN, out string url))
                {
                    CheckedAtLeastOnce = true;

                    string latestBundleETag = "nil";

                    // The "/1" response is parsed as a TagBundleTimestamp below, while the "/0"
                    // request further down is the one written to the cache as the bundle file.
                    using (var request = ((BaseNetAppInfo)State.AppInfo).GetHttpRequestTo(new Uri(url + "/tags/" + bundleRequest.FQDN + "/1")))
                    using (var result = await ((BaseNetAppInfo)State.AppInfo).ResolveHttpRequest(request, true))
                    {
                        // A 404 means the server has no bundle for this FQDN. S backs off by three
                        // days plus a RandomGenerator offset and moves on to M, M moves on to D,
                        // and D gives up; the M and D timestamps are not touched on this path.
                        if (result.Response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            switch (bundleType)
                            {
                                case TagBundleType.S:
                                    if (Settings.IsAnyProfileSelected)
                                    {
                                        {
                                            Settings.SpecificTBTimestamp = DateTime.Now.AddDays(3 + RandomGenerator.GetRandom(0, 7));
                                        }
                                    }
                                    // When the profile's FQDN is already the default one, there is
                                    // no fallback and the result is false.
                                    return DefaultBooruFQDN.Equals(fqdn) ? false : await UpdateTagBundle(TagBundleType.M);
                                case TagBundleType.M:
                                    return await UpdateTagBundle(TagBundleType.D);
                                case TagBundleType.D:
                                    return false;
                            }
                        }

                        using (var sr = new StreamReader(result.Stream))
                        {
                            // The returned Timestamp serves as the ETag compared against the
                            // stored one.
                            TagBundleTimestamp t = JsonConvert.DeserializeObject<TagBundleTimestamp>(sr.ReadToEnd());
                            latestBundleETag = t.Timestamp;
                        }
                    }

                    bundleRequest.TimestampOnly = false;
                    // The stored ETag may be null, so it is coalesced to empty first. A cache file
                    // deleted by hand is fetched again even when the server's ETag did not change.
                    if ((etag ?? string.Empty).Equals(latestBundleETag) == false ||
                        await FileManager.ExistsAsync(AppFolder.CacheDirectory, "Cache" + Path.DirectorySeparatorChar + bundleRequest.FQDN + "-Tags.gz") == false)
                    {
                        using (var request = ((BaseNetAppInfo)State.AppInfo).GetHttpRequestTo(new Uri(url + "/tags/" + bundleRequest.FQDN + "/0")))
                        using (var result = await ((BaseNetAppInfo)State.AppInfo).ResolveHttpRequest(request, true))
                        {
                            // Written to Cache/<fqdn>-Tags.gz under the cache directory, the same
                            // path GetTagBundleStreamAsync later opens.
                            await FileManager.CreateFileAsyncSafe(AppFolder.CacheDirectory, "Cache" + Path.DirectorySeparatorChar + bundleRequest.FQDN + "-Tags.gz", result.Stream);
                        }

                        // After a download, the new ETag is stored and the next check is set seven
                        // days ahead plus a RandomGenerator offset.
                        switch (bundleType)
                        {
                            case TagBundleType.S:
                                if (Settings.IsAnyProfileSelected)
                                {
                                    Settings.SpecificTBETag = latestBundleETag;
                                    Settings.SpecificTBTimestamp = DateTime.Now.AddDays(7 + RandomGenerator.GetRandom(0, 14));
                                }
                                break;
                            case TagBundleType.M:
                                Settings.MacroTBETag = latestBundleETag;
                                Settings.MacroTBTimestamp = DateTime.Now.AddDays(7 + RandomGenerator.GetRandom(0, 14));
                                break;
                            case TagBundleType.D:
                                Settings.DefaultTBETag = latestBundleETag;
                                Settings.DefaultTBTimestamp = DateTime.Now.AddDays(7 + RandomGenerator.GetRandom(0, 14));
                                break;
                        }

                        // Settings are saved only after a download. When the ETag matched and the
                        // file existed, the timestamp is not advanced, so any later call whose
                        // threshold has passed asks the server again.
                        await Settings.SaveAsync();
                    }
                    // True means the server answered for this source, whether or not a new file
                    // was written.
                    return true;
                }

                // No bundle server is known for this FQDN. S schedules its next check seven days
                // plus an offset ahead and falls back just as on a 404, M falls to D, and D gives
                // up.
                switch (bundleType)
                {
                    case TagBundleType.S:
                        if (Settings.IsAnyProfileSelected)
                        {
                            {
                                Settings.SpecificTBTimestamp = DateTime.Now.AddDays(7 + RandomGenerator.GetRandom(0, 14));
                            }
                        }
                        return DefaultBooruFQDN.Equals(fqdn) ? false : await UpdateTagBundle(TagBundleType.M);
                    case TagBundleType.M:
                        return await UpdateTagBundle(TagBundleType.D);
                    case TagBundleType.D:
                        return false;
                }
            }
        }
        catch (Exception ex)
        {
            // On any exception the retry comes soon: S after 0.5 + 1.5 = 2 minutes, and M or D
            // after 60 minutes. The exception itself is discarded.
            switch (bundleType)
            {
                case TagBundleType.S:
                    if (Settings.IsAnyProfileSelected)
                    {
                        Settings.SpecificTBTimestamp = DateTime.Now.AddMinutes(0.5 + 1.5);
                    }
                    break;
                case TagBundleType.M:
                    Settings.MacroTBTimestamp = DateTime.Now.AddMinutes(60);
                    break;
                case TagBundleType.D:
                    Settings.DefaultTBTimestamp = DateTime.Now.AddMinutes(60);
                    break;
            }

            // A failing save is swallowed as well, so this path ends in return false rather than
            // throwing.
            try
            {
                await Settings.SaveAsync();
            }
            catch (Exception)
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Opens the cached bundle file for fqdn and falls back to the macro bundle, then the default
    /// bundle, when a file is missing. Example: for "x.org" with no cached file, the call recurses
    /// with MacroBooruFQDN; if that file is missing too, it recurses with DefaultBooruFQDN, and if
    /// that is missing the result is null.
    /// </summary>
    private async Task<Stream> GetTagBundleStreamAsync(string fqdn)
    {
        try
        {
            // When fqdn is already the confirmed loaded bundle, the method returns null, so
            // Initialize keeps the tagStream it already holds.
            if (LoadedBooruFQDNConfirmed.Equals(fqdn) == false)
            {
                var bundleRequest = new TagBundleRequest { FQDN = fqdn };
                if (await FileManager.ExistsAsync(AppFolder.CacheDirectory, "Cache" + Path.DirectorySeparatorChar + bundleRequest.FQDN + "-Tags.gz"))
                {
                    // Records the FQDN whose file actually opened, which can be the macro or
                    // default FQDN rather than the one first requested.
                    LoadedBooruFQDNConfirmed = fqdn;
                    return await FileManager.ReadFileToStreamAsync(AppFolder.CacheDirectory, "Cache" + Path.DirectorySeparatorChar + bundleRequest.FQDN + "-Tags.gz");
                }
                else if (DefaultBooruFQDN.Equals(fqdn) == false && MacroBooruFQDN.Equals(fqdn) == false)
                {
                    return await GetTagBundleStreamAsync(MacroBooruFQDN);
                }
                else if (DefaultBooruFQDN.Equals(fqdn) == false)
                {
                    return await GetTagBundleStreamAsync(DefaultBooruFQDN);
                }
            }
        }
        catch (Exception)
        { }
        // Null covers three cases: already loaded, no file found anywhere in the chain, or any
        // exception.
        return null;
    }

    private readonly string DefaultBooruFQDN = "safebooru.org";
    private readonly string MacroBooruFQDN = "macro";
    /// <summary>
    /// The profile Fqdn that Initialize last saw, kept even when a fallback bundle was the one
    /// loaded; LoadedBooruFQDNConfirmed holds the FQDN whose file was opened.
    /// </summary>
    private string LoadedBooruFQDN = string.Empty;
    private string LoadedBooruFQDNConfirmed = string.Empty;
    /// <summary>
    /// True once the selected profile's Fqdn differs from the one last loaded, which makes
    /// Initialize drop IsReady and load again.
    /// </summary>
    internal bool RequiresReloading
    {
        get => Settings != null && LoadedBooruFQDN.Equals(Settings.Fqdn) == false;
    }

    /// <summary>
    /// Maps the first, second and third characters of a tag to a block number. FindMatch multiplies
    /// that number by tagHintStep to get a stream offset: key "cat" → 12 with a step of 4096 seeks
    /// to 12 * 4096 - 2 = 49150.
    /// </summary>
    private Dictionary<char, Dictionary<char, Dictionary<char, ushort>>> tagHints;
    private int tagHintStep;

    /// <summary>
    /// Consulted by IdentifyIfPending before the stream, by exact ordinal key. Keys are lower-case
    /// with spaces, so "Animated" or "animated_gif" would not match here.
    /// </summary>
    private Dictionary<string, TagType> StaticTagTypesMappings = new Dictionary<string, TagType>()
    {
        ["animated"] = TagType.Metadata,
        ["animated gif"] = TagType.Metadata,
        ["animated png"] = TagType.Metadata,
        ["2d"] = TagType.Metadata,
        ["2d (artwork)"] = TagType.Metadata,
        ["2d animation"] = TagType.Metadata,
        ["3d"] = TagType.Metadata,
        ["3d (artwork)"] = TagType.Metadata,
        ["3d animation"] = TagType.Metadata,
        ["flash"] = TagType.Metadata,
        ["gif"] = TagType.Metadata,
        ["jpeg"] = TagType.Metadata,
        ["jpg"] = TagType.Metadata,
        ["png"] = TagType.Metadata,
        ["mp4"] = TagType.Metadata,
        ["webm"] = TagType.Metadata,
        ["ugoira"] = TagType.Metadata,
        ["short playtime"] = TagType.Metadata,
        ["sound"] = TagType.Metadata,
        ["lowres"] = TagType.Metadata,
        ["low res"] = TagType.Metadata,
        ["highres"] = TagType.Metadata,
        ["hires"] = TagType.Metadata,
        ["hi res"] = TagType.Metadata,
        ["absurdres"] = TagType.Metadata,
        ["absurd res"] = TagType.Metadata,
        ["huge filesize"] = TagType.Metadata,
        ["artist request"] = TagType.Metadata,
        ["bad id"] = TagType.Metadata,
        ["bad pixiv id"] = TagType.Metadata,
        ["commentary request"] = TagType.Metadata,
        ["tagme"] = TagType.Metadata,
        ["tag me"] = TagType.Metadata,
        ["translation request"] = TagType.Metadata,
        ["4koma"] = TagType.Metadata,
        ["censored"] = TagType.Metadata,
        ["comic"] = TagType.Metadata,
        ["digital media (artwork)"] = TagType.Metadata,
        ["monochrome"] = TagType.Metadata,
        ["photorealistic"] = TagType.Metadata,
        ["uncensored"] = TagType.Metadata,
        ["english text"] = TagType.Metadata,
        ["japanese text"] = TagType.Metadata,
        ["korean text"] = TagType.Metadata,
        ["text"] = TagType.Metadata,
        ["1:1"] = TagType.Metadata,
        ["4:3"] = TagType.Metadata,
        ["16:9"] = TagType.Metadata,
        ["widescreen"] = TagType.Metadata,
        ["16:10"] = TagType.Metadata,
        ["19:10"] = TagType.Metadata,
        ["2000"] = TagType.Metadata,
        ["2001"] = TagType.Metadata,
        ["2002"] = TagType.Metadata,
        ["2003"] = TagType.Metadata,
        ["2004"] = TagType.Metadata,
        ["2005"] = TagType.Metadata,
        ["2006"] = TagType.Metadata,
        ["2007"] = TagType.Metadata,
        ["2008"] = TagType.Metadata,
        ["2009"] = TagType.Metadata,
        ["2010"] = TagType.Metadata,
        ["2011"] = TagType.Metadata,
        ["2012"] = TagType.Metadata,
        ["2013"] = TagType.Metadata,
        ["2014"] = TagType.Metadata,
        ["2015"] = TagType.Metadata,
        ["2016"] = TagType.Metadata,
        ["2017"] = TagType.Metadata,
        ["2018"] = TagType.Metadata,
        ["2019"] = TagType.Metadata,
        ["2020"] = TagType.Metadata,
        ["2021"] = TagType.Metadata,
        ["2022"] = TagType.Metadata,
        ["2023"] = TagType.Metadata,
    };

    /// <summary>
    /// Builds the three-character tagHints key and pads short text with 'N'. Example: "ab" gives
    /// 'a', 'b', 'N', and "" gives 'N', 'N', 'N'; only the first three characters of longer text
    /// count.
    /// </summary>
    private void GetTagHintKey(string text, out char char1, out char char2, out char char3)
    {
        switch (text.Length)
        {
            case 0:
                char1 = 'N';
                char2 = 'N';
                char3 = 'N';
                return;
            case 1:
                char1 = text[0];
                char2 = 'N';
                char3 = 'N';
                return;
            case 2:
                char1 = text[0];
                char2 = text[1];
                char3 = 'N';
                return;
            default:
                char1 = text[0];
                char2 = text[1];
                char3 = text[2];
                return;
        }
    }

    /// <summary>
    /// Rewinds the shared stream before every search. leaveOpen is true, so disposing the reader in
    /// a using block does not close tagStream, and callers must hold the tagStream lock because the
    /// position is shared.
    /// </summary>
    private BinaryReader GetTagStreamReader()
    {
        tagStream.Seek(0, SeekOrigin.Begin);
        return new BinaryReader(tagStream, Encoding.UTF8, true);
    }

    /// <summary>
    /// Scratch space shared by FindMatch and FindNextMatch, so it relies on the same tagStream
    /// lock. The search text plus the rest of a matched tag must fit in its 8096 chars.
    /// </summary>
    private char[] tagHintSearchBuffer = new char[8096];

    /// <summary>
    /// A default value, with Text null, is how the search methods report that nothing was found.
    /// </summary>
    private struct TagLookup
    {
        public string Text;
        public TagType TagType;
    }

    /// <summary>
    /// Continues from the reader's current position, just after the record returned by FindMatch or
    /// a previous call, and looks for the next record whose text starts with text. It returns a
    /// default TagLookup once the stream limit is reached or a difference within the first three
    /// characters shows the ordinal-sorted records have passed the search text.
    /// </summary>
    private TagLookup FindNextMatch(string text, BinaryReader reader)
    {
        TagLookup tag = default(TagLookup);
        // The local limit stops scanning when fewer than text.Length + 3 bytes remain. Example: a
        // 10000-byte stream and "cat" give 10000 - 3 - 3 = 9994.
        long tagStreamLength = this.tagStream.Length - text.Length - 3;
        // The value 3 matches the length of the tagHints key. Only a greater character within
        // these positions ends the search; deeper differences just skip one record.
        int hintOffset = 3;

        // A peek decides where the reader stands: '_' starts a header, '\t' starts tag text, and
        // anything else is treated as if a tab had just been read.
        int p = reader.PeekChar();
        if (p == '_')       // Edge case where an unfiltered and malformed tag lead to this infinite loop later
        {
            // Each loop reads up to and including the next '_', so the two loops together pass a
            // whole '_'-length-'_' header before the body character is read.
            while (tagStream.Position < tagStreamLength && (p = reader.ReadChar()) != '_') { }
            while (tagStream.Position < tagStreamLength && (p = reader.ReadChar()) != '_') { }
            p = reader.ReadChar();
        }
        else if (p == '\t')
        {
            p = reader.ReadChar();
        }
        else
        {
            p = '\t';
        }
        // Jumps to the bounds check first, so an exhausted stream returns before any read.
        goto keepLooping;

    enterLoop:
        if (p == '_')       // Edge case where an unfiltered and malformed tag lead to this infinite loop later
        {
            while (tagStream.Position < tagStreamLength && (p = reader.ReadChar()) != '_') { }
            p = reader.ReadChar();
        }
        else if (p == '\t')
        {
            // Reads up to text.Length characters of tag text and compares each with the search
            // text, stopping early at 'T', which ends the tag text in a record.
            int hintPosition = 0;

            // Clears the slot just past the prefix, so the 'T' test further down sees a fresh
            // value and not one left behind by an earlier search.
            tagHintSearchBuffer[text.Length] = (char)0;
            while (hintPosition < text.Length && (tagHintSearchBuffer[hintPosition] = reader.ReadChar()) != 'T')
            {
                hintPosition++;

                // A greater character within the first three positions means every later record
                // also sorts after the search text, so the search ends with no match.
                if (hintPosition <= hintOffset && tagHintSearchBuffer[hintPosition - 1] > text[hintPosition - 1])
                {
                    goto exitLoop;
                }
                else if (hintPosition > hintOffset && tagHintSearchBuffer[hintPosition - 1] > text[hintPosition - 1])
                {
                    while (tagStream.Position < tagStreamLength && (p = reader.ReadChar()) != '_') { }
                    while (tagStream.Position < tagStreamLength && (p = reader.ReadChar()) != '_') { }
                    hintPosition--;
                    break;
                }
                else if (tagHintSearchBuffer[hintPosition - 1] < text[hintPosition - 1])
                {
                    hintPosition--;
                    break;
                }
            }

            // When only part of the prefix matched, the last character read (the mismatch or a
            // 'T') becomes p, so a '_' or '\t' met there is handled on the next pass.
            if (hintPosition < text.Length)
            {
                p = tagHintSearchBuffer[hintPosition];
                goto keepLooping;
            }
            else
            {
                // The whole prefix matched: the rest of the tag is read up to 'T', then the type
                // digits up to '\t' or '_'.
                StringBuilder tagType = new StringBuilder();
                if (tagHintSearchBuffer[hintPosition] != 'T')
                {
                    while ((tagHintSearchBuffer[hintPosition] = reader.ReadChar()) != 'T')
                    {
                        hintPosition++;
                    }
                }

                char value = (char)0;
                while ((value = (char)reader.Read()) != '\t' && value != '_')
                {
                    tagType.Append(value);
                }

                // The type ended at the '_' of the next header, so the reader moves past that
                // header and rests at the start of the next record's body for the following call.
                if (value == '_')
                {
                    while (tagStream.Position < tagStreamLength && (p = reader.ReadChar()) != '_') { }
                }

                // The returned text excludes the 'T' terminator, and the digits are parsed as an
                // int and cast to TagType; an empty digit run makes int.Parse throw.
                tag.Text = new string(tagHintSearchBuffer, 0, hintPosition);
                tag.TagType = (TagType)int.Parse(tagType.ToString());
                tagType.Clear();
                return tag;
            }
        }
        else
        {
            p = reader.ReadChar();
        }

    keepLooping:
        if (tagStream.Position < tagStreamLength)
        {
            goto enterLoop;
        }

    exitLoop:
        return tag;
    }

    /// <summary>
    /// Seeks to the block given by the tag's three-character hint, then walks record headers and
    /// bodies to return the first record whose text starts with text, with its full text and type.
    /// It returns a default TagLookup when the key is absent from tagHints or the scan runs past
    /// the place where a match could be.
    /// </summary>
    private TagLookup FindMatch(string text, bool exactMatch, BinaryReader reader, ref ushort previousHintPos)
    {
        TagLookup tag = default(TagLookup);

        GetTagHintKey(text, out char char1, out char char2, out char char3);

        int hintOffset = 3;
        // A key missing at any of the three levels skips scanning entirely.
        if (tagHints.TryGetValue(char1, out var value1) == true)
        {
            ushort hintPos = 0;
            if (value1.TryGetValue(char2, out var value2) == true &&
                value2.TryGetValue(char3, out hintPos) == true)
            {
                // The offset is clamped at 0. Example: hint 5 with a step of 1000 seeks to byte
                // 4998, and hint 0 seeks to byte 0.
                tagStream.Seek(Math.Max(0, (hintPos * tagHintStep) - 2), SeekOrigin.Begin);

                // A length of -1 forces a header read on the first pass. length then counts the
                // characters left in the current record body, which keeps the reader aligned with
                // the headers.
                int length = -1;
                bool hintsAreWrong = false;
                bool offsetIsGreater = false;
                int greaterOffset = 0;

                char cmpc = text[greaterOffset];
                long tagStreamLength = this.tagStream.Length - text.Length - 3;

                while (tagStream.Position < tagStreamLength)
                {
                    // The previous body held a greater character past the prefix, so whatever
                    // remains of that record is skipped using length.
                    if (offsetIsGreater == true)
                    {
                        while (--length > 0)
                        {
                            reader.ReadChar();
                        }
                        offsetIsGreater = false;
                    }

                    // At a record boundary the reader scans to the next '_', reads an 8-digit hex
                    // body length and expects a closing '_'.
                    if (length <= 0)
                    {
                        while (reader.ReadChar() != '_')
                        {
                            if (tagStream.Position >= tagStreamLength)
                            {
                                goto exitLoop;
                            }
                        }

                        var lengthBytes = new char[8];

                        int k = 0;
                        do
                        {
                            lengthBytes[k] = reader.ReadChar();
                        }
                        while (++k < 8);

                        k = 0;
                        // Example: "00000010" gives a body of 16 characters.
                        length = Hex8CharToInt(lengthBytes);

                        // A missing '_' or non-hex digits mean the seek landed inside a record.
                        // The reader then steps back lengthBytes.Length * 2 + 3 = 19 bytes and
                        // rescans, and hintsAreWrong turns off this validation for later headers.
                        if ((reader.ReadChar() != '_' && hintsAreWrong == false) ||
                            (hintsAreWrong == false && IsHexChar(lengthBytes) == false))
                        {
                            tagStream.Seek(-lengthBytes.Length * 2 - 3, SeekOrigin.Current);
                            length = -1;
                            hintsAreWrong = true;
                        }
                    }
                    else
                    {
                        // Every body character read decrements length, so the next header is found
                        // exactly where this body ends.
                        if (--length > 0)
                        {
                            // A tab inside the body marks the start of the tag text.
                            if (reader.ReadChar() == '\t')
                            {
                                int hintPosition = 0;         // Most tags (frame_visible_to_camera, three-point_camera_shooting_range_design) are out of range, and likely won't be used
                                tagHintSearchBuffer[text.Length + 2] = (char)0;

                                // Reads at most text.Length characters, bounded by the characters
                                // left in the body, and stops at the 'T' that ends the tag text.
                                while (hintPosition < text.Length && --length > 0 && (tagHintSearchBuffer[hintPosition] = reader.ReadChar()) != 'T')
                                {
                                    hintPosition++;

                                    // Same rule as in FindNextMatch: a greater character within
                                    // the first three positions ends the whole search with no
                                    // match.
                                    if (hintPosition <= hintOffset && tagHintSearchBuffer[hintPosition - 1] > text[hintPosition - 1])
                                    {
                                        goto exitLoop;
                                    }
                                    else if (tagHintSearchBuffer[hintPosition - 1] < text[hintPosition - 1])
                                    {
                                        hintPosition--;
                                        break;
                                    }
                                }

                                // All characters of the search text were read; any position
                                // holding a greater character flags the record for skipping
                                // instead of returning it.
                                if (hintPosition >= text.Length)
                                {
                                    bool gtCharacterFound = false;
                                    for (int i = 0; i < text.Length; i++)
                                    {
                                        if (tagHintSearchBuffer[i] > text[i])
                                        {
                                            offsetIsGreater = true;
                                            greaterOffset = i;
                                            cmpc = text[i];
                                            gtCharacterFound = true;
                                            break;
                                        }
                                    }
                                    if (gtCharacterFound == false)
                                    {
                                        // Reads the rest of the tag up to 'T' and then the type
                                        // digits up to '\t', both bounded by the remaining body
                                        // length.
                                        if (exactMatch == false || hintPosition != text.Length + 2 || (tagHintSearchBuffer[text.Length] == ' ' && tagHintSearchBuffer[text.Length + 1] == '('))
                                        {
                                            StringBuilder tagType = new StringBuilder();
                                            if (tagHintSearchBuffer[hintPosition - 1] != 'T')
                                            {
                                                while (--length >= -1 && (tagHintSearchBuffer[hintPosition] = reader.ReadChar()) != 'T')
                                                {
                                                    hintPosition++;
                                                }
                                            }

                                            char value = (char)0;
                                            while (--length >= 0 && (value = reader.ReadChar()) != '\t')
                                            {
                                                tagType.Append(value);
                                            }

                                            // As in FindNextMatch, the text excludes 'T', and an
                                            // empty digit run makes int.Parse throw.
                                            tag.Text = new string(tagHintSearchBuffer, 0, hintPosition);
                                            tag.TagType = (TagType)int.Parse(tagType.ToString());
                                            tagType.Clear();
                                            return tag;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

    exitLoop:
        return tag;
    }

    private List<TagLookup>[] knownTagsByPopularity;
    /// <summary>
    /// Creates 26 empty lists on first access; UsedKnownTagsByPopularity holds the index that
    /// GetAdvancedSuggestionsFor reads.
    /// </summary>
    private List<TagLookup>[] KnownTagsByPopularity
    {
        get
        {
            if (knownTagsByPopularity == null)
            {
                knownTagsByPopularity = new List<TagLookup>[26];
                for (int i = 0; i < knownTagsByPopularity.Length; i++)
                {
                    knownTagsByPopularity[i] = new List<TagLookup>();
                }
            }
            return knownTagsByPopularity;
        }
    }
    private int UsedKnownTagsByPopularity;

    /// <summary>
    /// The identification queue. Its own lock also serialises AddPendingToIdentify against
    /// IdentifyIfPending.
    /// </summary>
    private List<TagReference> pendingToIdentify = new List<TagReference>();
    private List<TagLookup> knownSafeTags = new List<TagLookup>();
    /// <summary>
    /// GetSuggestionsFor binary-searches this list with comparer, so it must stay sorted by Text in
    /// ordinal order.
    /// </summary>
    private List<TagLookup> knownTags = new List<TagLookup>();
    private List<TagLookup> tagCache = new List<TagLookup>();
    /// <summary>
    /// The getter also requires a loaded tagStream, so setting it true without a stream still reads
    /// as false.
    /// </summary>
    public bool IsReady
    {
        get => isReady && tagStream != null;
        set => isReady = value;
    }

    private HashSet<TagReference> tagsIdentified = new HashSet<TagReference>();
    /// <summary>
    /// Callbacks run once the queue is drained. The list is locked on itself whenever it is added
    /// to or run.
    /// </summary>
    private List<Action> onTagsIdentifiedNotify = new List<Action>();
    private bool isReady;

    /// <summary>
    /// Lists the groups AddMissingSeparators builds; their headers are emitted in two passes, with
    /// unmatched tags placed between them.
    /// </summary>
    private TagType[] TagTypesOrder = new TagType[]
    {
        TagType.Selected,
        TagType.Character,
        TagType.Species,
        TagType.Copyright,
        TagType.Artist,
        TagType.Metadata,
        TagType.General
    };

    /// <summary>
    /// Ordinal comparison, matching the sort order that GetSuggestionsFor's binary search relies
    /// on.
    /// </summary>
    private TagComparer comparer = new TagComparer();
    private class TagComparer : IComparer<TagLookup>
    {
        public int Compare(TagLookup a, TagLookup b)
        {
            return string.Compare(a.Text, b.Text, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Accepts only digits and upper-case A to F. Anything else yields -1, which sets every bit
    /// once ORed into a shifted result, so FindMatch checks IsHexChar before trusting a length.
    /// </summary>
    private int HexCharToInt(char h)
    {
        return (h >= '0' && h <= '9') ? h - '0' :
                   (h >= 'A' && h <= 'F') ? h - 'A' + 10 :
                   -1;
    }

    /// <summary>
    /// Returns true only when every character is an upper-case hex digit; an empty buffer gives
    /// true.
    /// </summary>
    private bool IsHexChar(params char[] buffer)
    {
        foreach (var digit in buffer)
        {
            if ((digit >= '0' && digit <= '9') || (digit >= 'A' && digit <= 'F'))
            {
                continue;
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Signed variant: "FFFF" gives -1 and "01F4" gives 500.
    /// </summary>
    private short Hex4CharToShort(char[] buffer)
    {
        return (short)(
                HexCharToInt(buffer[3]) |
               (HexCharToInt(buffer[2]) << 4) |
               (HexCharToInt(buffer[1]) << 8) |
               (HexCharToInt(buffer[0]) << 12));
    }

    /// <summary>
    /// Decodes the four-digit block numbers of the hint table. Example: "01F4" gives 500.
    /// </summary>
    private ushort Hex4CharToUShort(char[] buffer)
    {
        return (ushort)(
                HexCharToInt(buffer[3]) |
               (HexCharToInt(buffer[2]) << 4) |
               (HexCharToInt(buffer[1]) << 8) |
               (HexCharToInt(buffer[0]) << 12));
    }

    /// <summary>
    /// Decodes the eight-digit header and record lengths. Example: "0000001A" gives 26, and values
    /// from "80000000" up come out negative.
    /// </summary>
    private int Hex8CharToInt(char[] buffer)
    {
        return HexCharToInt(buffer[7]) |
               (HexCharToInt(buffer[6]) << 4) |
               (HexCharToInt(buffer[5]) << 8) |
               (HexCharToInt(buffer[4]) << 12) |
               (HexCharToInt(buffer[3]) << 16) |
               (HexCharToInt(buffer[2]) << 20) |
               (HexCharToInt(buffer[1]) << 24) |
               (HexCharToInt(buffer[0]) << 28);
    }

    /// <summary>
    /// Refreshes the bundle and then loads it only when nothing is loaded or the profile's FQDN
    /// changed. On success it sets tagHintStep, tagHints and tagStream; on any failure IsReady
    /// stays false.
    /// </summary>
    internal async Task Initialize()
    {
        if (IsInitializing)
        {
            return;
        }

        IsInitializing = true;

        // The result is not used; loading proceeds with whatever file is cached.
        await UpdateTagBundle();

        // The profile FQDN changed since the last load, so the loaded data no longer applies.
        if (RequiresReloading)
        {
            IsReady = false;
        }
        LoadedBooruFQDN = Settings.Fqdn;
        // The same FQDN is already loaded. The flag is cleared here because this return sits
        // outside the try/finally that clears it otherwise.
        if (IsReady)
        {
            IsInitializing = false;
            return;
        }

        IsReady = false;
        try
        {
            using (Stream tagBundle = await GetTagBundleStreamAsync(Settings.Fqdn))
            {
                if (tagBundle != null)
                {
                    // The cached file is read through a 16 KB buffer and gunzipped on the fly.
                    using (Stream bundleStream = Compression.GetDecompressionStreamFor(new BufferedStream(tagBundle, 16384), CompressionAlgorithm.Gzip))
                    {
                        using (BinaryReader reader = new BinaryReader(bundleStream, Encoding.UTF8))
                        {
                            // The header holds three 8-digit hex fields: the hint table length in
                            // characters, the hint step, and the record area length.
                            char[] lengthBytes = new char[8];

                            char char1 = '\0', char2 = '\0', char3 = '\0';

                            int k = 0;
                            do
                            {
                                lengthBytes[k] = reader.ReadChar();
                            }
                            while (++k < 8);

                            k = 0;
                            int hintsLength = Hex8CharToInt(lengthBytes);
                            do
                            {
                                lengthBytes[k] = reader.ReadChar();
                            }
                            while (++k < 8);
                            k = 0;
                            tagHintStep = Hex8CharToInt(lengthBytes);
                            do
                            {
                                lengthBytes[k] = reader.ReadChar();
                            }
                            while (++k < 8);

                            k = 0;
                            tagStreamLength = Hex8CharToInt(lengthBytes);

                            tagHints = new Dictionary<char, Dictionary<char, Dictionary<char, ushort>>>();
                            char lastChar1 = char.MinValue;
                            char lastChar2 = char.MinValue;
                            Dictionary<char, Dictionary<char, ushort>> tag_hint_char2 = null;
                            Dictionary<char, ushort> tag_hint_char3 = null;
                            // Each hint entry takes 7 characters, three key characters and a
                            // 4-digit hex block number, so i advances by 7. Entries must be
                            // grouped by first and then second character; a repeated key makes
                            // Dictionary.Add throw, and the load then ends in the catch with
                            // IsReady false.
                            for (var i = 0; i < hintsLength; i += 7)
                            {
                                char1 = reader.ReadChar();
                                char2 = reader.ReadChar();
                                char3 = reader.ReadChar();

                                do
                                {
                                    lengthBytes[k] = reader.ReadChar();
                                }
                                while (++k < 4);
                                k = 0;

                                // A new first character opens new second- and third-level maps,
                                // and a new second character under the same first opens a new
                                // third-level map.
                                if (lastChar1 != char1)
                                {
                                    tagHints.Add(char1, tag_hint_char2 = new Dictionary<char, Dictionary<char, ushort>>());
                                    lastChar1 = char1;

                                    tag_hint_char2.Add(char2, tag_hint_char3 = new Dictionary<char, ushort>());
                                    lastChar2 = char2;
                                }
                                else if (lastChar2 != char2)
                                {
                                    tag_hint_char2.Add(char2, tag_hint_char3 = new Dictionary<char, ushort>());
                                    lastChar2 = char2;
                                }

                                tag_hint_char3.Add(char3, Hex4CharToUShort(lengthBytes));
                            }

                            // The rest of the decompressed data is the record area. It is copied
                            // into memory because the search methods Seek, and the gzip stream
                            // does not support that.
                            var oldTagStream = tagStream;
                            tagStream = new MemoryStream((int)tagStreamLength);
                            bundleStream.CopyTo(tagStream);

                            // The new stream is assigned before the old one is disposed.
                            oldTagStream?.Dispose();
                        }
                    }
                }
            }

            // Set even when no bundle was found; the IsReady getter still reports false until a
            // tagStream exists.
            IsReady = true;
        }
        catch (InvalidDataException)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            IsInitializing = false;
        }
    }

    /// <summary>
    /// Locks the callback list, which is also locked while IdentifyIfPending runs the callbacks.
    /// </summary>
    private void AddOnTagsIdentifiedCallback(Action action)
    {
        lock (onTagsIdentifiedNotify)
        {
            onTagsIdentifiedNotify.Add(action);
        }
    }

    /// <summary>
    /// Resolves queued tag types, either from the instance queue or from an explicit list that this
    /// call empties. An explicit list skips the Settings.IsEnabled check. Types are written back
    /// only after both locks are released.
    /// </summary>
    internal async Task IdentifyIfPending(List<TagReference> pendingToIdentify = null)
    {
        bool isCalledFromSource = true;
        if (pendingToIdentify != null)
        {
            if (IsReady == false || pendingToIdentify.Count == 0)
            {
                return;
            }
        }
        else
        {
            pendingToIdentify = this.pendingToIdentify;
            if (IsReady == false || pendingToIdentify.Count == 0 || Settings.IsEnabled == false)
            {
                return;
            }
        }

        if (pendingToIdentify.Count > 0)
        {
            List<(TagReference tagRef, TagType type)> tagsToIdentify = new List<(TagReference tagRef, TagType type)>();

            lock (pendingToIdentify)
            {
                // Ordinal sorting puts duplicate texts next to each other, so each text needs only
                // one lookup.
                pendingToIdentify.Sort(delegate (TagReference a, TagReference b)
                {
                    int compare = string.CompareOrdinal(a.Text, b.Text);
                    return compare;
                });

                TagLookup foundTag;

                ushort previousHintPos = 0;
                // The reader moves the shared stream position and fills the shared scratch buffer,
                // so lookups must not overlap.
                lock (tagStream)
                {
                    using (BinaryReader reader = GetTagStreamReader())
                    {
                        while (pendingToIdentify.Count > 0)
                        {
                            var tagReference = pendingToIdentify.ElementAt(0);
                            // After the UnknownP and UnknownIP flags are masked out, only entries
                            // whose type is Unknown are looked up; any others are still removed
                            // together with their duplicates.
                            if ((tagReference.Type & ~(TagType.UnknownP | TagType.UnknownIP)) == TagType.Unknown)
                            {
                                if (StaticTagTypesMappings.TryGetValue(tagReference.Text, out TagType tagType))
                                {
                                    tagsToIdentify.Add((tagReference, tagType));
                                }
                                else
                                {
                                    // Runs only when the static table has no entry for the text.
                                    foundTag = FindMatch(tagReference.Text, true, reader, ref previousHintPos);

                                    if (foundTag.Text != null)
                                    {
                                        tagsToIdentify.Add((tagReference, foundTag.TagType));
                                    }
                                    else
                                    {
                                        // Marked UnknownI when the stream has no match.
                                        tagsToIdentify.Add((tagReference, TagType.UnknownI));
                                    }
                                }
                            }

                            int i = 1;      // The first object is already verified as being Unknown
                            // If the head was resolved in this pass its new type is used;
                            // otherwise the duplicates take the head's existing type.
                            bool resolvedHere = tagsToIdentify.Count > 0 && ReferenceEquals(tagsToIdentify[tagsToIdentify.Count - 1].tagRef, tagReference);
                            TagType resolvedType = resolvedHere ? tagsToIdentify[tagsToIdentify.Count - 1].type : tagReference.Type;
                            for (; i < pendingToIdentify.Count && tagReference.Text.Equals(pendingToIdentify[i].Text, StringComparison.Ordinal); i++)
                            {
                                // The duplicates get the type that was resolved for the first
                                // entry, applied with the other results further down.
                                tagsToIdentify.Add((pendingToIdentify[i], resolvedType));
                            }

                            // Removes the head and all of its duplicates in one call.
                            pendingToIdentify.RemoveRange(0, i);
                            if (isCalledFromSource == false)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            foreach (var item in tagsToIdentify)
            {
                item.tagRef.Type = item.type;
            }
            tagsToIdentify.Clear();

            // Callbacks run only when the instance queue is empty, even when an explicit list was
            // passed. Each one is removed after it runs, and its exception is ignored.
            if (this.pendingToIdentify.Count == 0 && onTagsIdentifiedNotify.Count > 0)
            {
                List<Action> actions = onTagsIdentifiedNotify;
                lock (actions)
                {
                    while (onTagsIdentifiedNotify.Count > 0)
                    {
                        try
                        {
                            onTagsIdentifiedNotify[0]();
                        }
                        catch (Exception)
                        {

                        }
                        onTagsIdentifiedNotify.RemoveAt(0);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A reference is queued only while its masked type is Unknown, and the same object is never
    /// queued twice; the duplicate check compares references, not text.
    /// </summary>
    internal void AddPendingToIdentify(TagReference tagReference)
    {
        lock (pendingToIdentify)
        {
            // Types that are already known are never queued, and the same reference is never
            // queued twice.
            if ((tagReference.Type & ~(TagType.UnknownP | TagType.UnknownIP)) == TagType.Unknown && !pendingToIdentify.Any(x => ReferenceEquals(x, tagReference)))
            {
                pendingToIdentify.Add(tagReference);
            }
        }
    }

    /// <summary>
    /// Also skips separator entries. The callback is registered only when at least one reference
    /// was actually queued.
    /// </summary>
    internal void AddPendingToIdentify(IEnumerable<TagReference> tagReferences, Action addOnTagsIdentifiedCallback = null)
    {
        if (tagReferences == null || tagReferences.Count() == 0)
        {
            return;
        }

        bool addedCallbackOnce = false;

        lock (pendingToIdentify)
        {
            foreach (TagReference tagReference in tagReferences)
            {
                if ((tagReference.Type & ~(TagType.UnknownP | TagType.UnknownIP)) == TagType.Unknown && tagReference.IsTagSeparator == false && !pendingToIdentify.Any(x => ReferenceEquals(x, tagReference)))
                {
                    pendingToIdentify.Add(tagReference);
                    addedCallbackOnce = true;
                }
            }
        }

        if (addOnTagsIdentifiedCallback != null && addedCallbackOnce)
        {
            AddOnTagsIdentifiedCallback(addOnTagsIdentifiedCallback);
        }
    }

    /// <summary>
    /// An iterator, so the readiness checks and the search run only when the caller enumerates.
    /// Example: with knownTags holding "cat", "cat ears", "dog" and text "cat", it yields "cat",
    /// then "cat ears", and stops at "dog".
    /// </summary>
    internal IEnumerable<TagReference> GetSuggestionsFor(string text, int limit = 3, IEnumerable<TagReference> excludeTags = null)
    {
        if (this.IsReady == false || Settings.UseLocalTagSuggestions == false)
        {
            yield break;
        }

        TagLookup tag = new TagLookup { Text = text };

        int tagsAdded = 0, tagsFiltered = 0, index = 0;
        List<TagReference> tagsToRemove = new List<TagReference>();
        // Stops after limit accepted tags, after 10 filtered ones, or at the end of knownTags.
        while (tagsAdded < limit && tagsFiltered < 10 && index >= 0 && index < knownTags.Count)
        {
            // A negative result is the complement of the insertion point; that point is where the
            // first text starting with text would sit in the sorted list.
            int mightHaveFoundAt = knownTags.BinarySearch(index, knownTags.Count - index, tag, comparer);
            if (mightHaveFoundAt < 0)
            {
                mightHaveFoundAt = ~mightHaveFoundAt;
            }
            if (mightHaveFoundAt < 0 || mightHaveFoundAt >= knownTags.Count)
            {
                break;
            }
            TagLookup look = knownTags[mightHaveFoundAt];
            // Since the list is sorted, the first entry without the prefix ends all matches.
            if (look.Text.StartsWith(text, StringComparison.Ordinal))
            {
                // Excluded tags are compared by CompositeText and count toward the filtered limit.
                if (excludeTags != null && excludeTags.Any(x => x.CompositeText.Equals(look.Text, StringComparison.Ordinal)))
                {
                    tagsFiltered++;
                }
                else if (SuperSafeFilterManager.IsTagAcceptable(look.Text, look.TagType, (ISuperSafeFilterSettings)Settings))
                {
                    tagsAdded++;
                    yield return new TagReference
                    {
                        Type = look.TagType,
                        CompositeText = look.Text,
                        TagHighlight = TagHighlight.Suggestion
                    };
                }
                else
                {
                    tagsFiltered++;
                }
            }
            else
            {
                yield break;
            }
            index = mightHaveFoundAt + 1;
        }
    }

    /// <summary>
    /// Scans the local bundle instead of knownTags and returns a finished list. FindMatch finds the
    /// first prefix match, and FindNextMatch then continues from the same reader position for each
    /// further match.
    /// </summary>
    internal IEnumerable<TagReference> GetAdvancedSuggestionsFor(string text, int limit = 3, IEnumerable<TagReference> excludeTags = null)
    {
        if (this.IsReady == false || Settings.UseLocalTagSuggestions == false)
        {
            return Enumerable.Empty<TagReference>();
        }

        TagLookup tag = new TagLookup { Text = text };

        int usedTagSetIndex = this.UsedKnownTagsByPopularity, tagsAdded = 0, tagsFiltered = 0;
        List<TagReference> tagsToReturn = new List<TagReference>();
        var currentTagList = this.KnownTagsByPopularity[usedTagSetIndex];

        ushort previousHintPos = 0;
        lock (tagStream)
        {
            using (BinaryReader reader = GetTagStreamReader())
            {
                // A non-exact lookup, so any record whose text starts with text counts.
                TagLookup foundTag = FindMatch(text, false, reader, ref previousHintPos);

                if (foundTag.Text != null)
                {
                    while (foundTag.Text != null)
                    {
                        if (excludeTags != null && excludeTags.Any(x => x.CompositeText.Equals(foundTag.Text, StringComparison.Ordinal)))
                        {
                            tagsFiltered++;
                        }
                        else if (SuperSafeFilterManager.IsTagAcceptable(foundTag.Text, foundTag.TagType, (ISuperSafeFilterSettings)Settings))
                        {
                            tagsAdded++;
                            tagsToReturn.Add(new TagReference
                            {
                                Type = foundTag.TagType,
                                CompositeText = foundTag.Text,
                                TagHighlight = TagHighlight.Suggestion
                            });
                        }
                        else
                        {
                            tagsFiltered++;
                        }

                        // Stops at limit accepted tags or at 10 filtered ones, the same limits
                        // GetSuggestionsFor uses.
                        if (tagsAdded >= limit)
                        {
                            break;
                        }
                        else if (tagsFiltered >= 10)
                        {
                            break;
                        }

                        foundTag = FindNextMatch(text, reader);
                    }
                }
            }
        }

        return tagsToReturn;
    }

    /// <summary>
    /// Builds a share message naming characters, artists and the site, followed by a post or source
    /// link.
    /// </summary>
    internal async Task<string> GetSmartShareLink(ImageDataItem idi, SettingsSet settingsSet, string characterResultDelimiter = "**", string artistResultDelimiter = "**")
    {
        // The list copy keeps identification's sorting and removal away from idi.Tags, while the
        // resolved types are still written onto the shared TagReference objects.
        await IdentifyIfPending(new List<TagReference>(idi.Tags));


        // Joins names within resultDelimiter. Example: [A, B] gives "**A and B**", [A, B, C] gives
        // "**A, B and C**", and [A, B, C, D] gives "**A, B and more**" with the default
        // placeholder. An empty list returns the placeholder without delimiters.
        Func<List<string>, string, string, string, string> CommaSeparatedList = delegate (List<string> names, string emptyEnumeratorPlaceholder, string andMorePlaceholder, string resultDelimiter)
        {
            if (names.Count() <= 0)
            {
                return emptyEnumeratorPlaceholder;
            }

            string result = resultDelimiter;
            int countOfNamesToUse = Math.Min(3, names.Count);

            bool applyCommas = false;
            for (int i = 0; i < names.Count; i++)
            {
                if (applyCommas)
                {
                    if (i >= names.Count() - 1)
                    {
                        result += " and ";
                    }
                    else
                    {
                        if (i >= countOfNamesToUse - 1)
                        {
                            result += andMorePlaceholder;
                            break;
                        }
                        else
                        {
                            result += ", ";
                        }
                    }
                }

                result += names[i];
                applyCommas = true;
            }
            return result += resultDelimiter;
        };

        // Names that also appear in RuntimeSettings.Tags sort first. Example: "Check out this
        // **A** by **B** at Site". The site falls back from Name to FQDN to "some site".
        string result = "Check out this " + CommaSeparatedList(idi.Tags.Where(x => x.Type == TagType.Character).OrderByDescending(x => settingsSet.RuntimeSettings.Tags.Any(y => y.CompositeText.Equals(x.CompositeText, StringComparison.Ordinal))).Select(x => x.CompositeText).ToList(), "Work", " and more", characterResultDelimiter) + " by " + CommaSeparatedList(idi.Tags.Where(x => x.Type == TagType.Artist).OrderByDescending(x => settingsSet.RuntimeSettings.Tags.Any(y => y.CompositeText.Equals(x.CompositeText, StringComparison.Ordinal))).Select(x => x.CompositeText).ToList(), "an unknown artist", " et al.", artistResultDelimiter) + " at " + (settingsSet.LocalSettings.SelectedBooruProfileItem?.Name ?? settingsSet.LocalSettings.SelectedBooruProfileItem?.FQDN ?? "some site");

        // The post link wins over the source link, and at most one link is added.
        if (!string.IsNullOrWhiteSpace(idi.PostLink))
        {
            result += Environment.NewLine + "Post URL: " + idi.PostLink;
        }
        else
        if (!string.IsNullOrWhiteSpace(idi.SourceLink))
        {
            result += Environment.NewLine + "Source URL: " + idi.SourceLink;
        }

        return result;
    }

    internal bool CanGetAdvancedTagSuggestions(ITagIdentifierSettings settings)
    {
        // TrimEnd removes every trailing slash, so "a.org//" becomes "a.org". The checksum of that
        // text is the key into this instance's server map, even though the Fqdn comes from the
        // parameter.
        string stripFirstSlashFqdn = settings.Fqdn.EndsWith('/') ? settings.Fqdn.TrimEnd('/') : settings.Fqdn;
        return Settings.AvailableTagSuggestionsServers.ContainsKey(ChecksumHelper.GetChecksumFor(stripFirstSlashFqdn));
    }

    /// <summary>
    /// Asks the remote server at url/tag-suggestions/{filter}/{checksum}/{escaped text}, where
    /// filter is 0 while the safe filter is enabled and 1 otherwise.
    /// </summary>
    internal async Task<IEnumerable<TagReference>> GetAdvancedSuggestionsV2(string text, ITagIdentifierSettings settings, IEnumerable<TagReference> excludeTags = null)
    {
        try
        {
            string stripFirstSlashFqdn = settings.Fqdn.EndsWith('/') ? settings.Fqdn.TrimEnd('/') : settings.Fqdn;
            if (Settings.AvailableTagSuggestionsServers.TryGetValue(ChecksumHelper.GetChecksumFor(stripFirstSlashFqdn), out string url))
            {
                {
                    int filterStatus = ((ISuperSafeFilterSettings)Settings).IsEnabled ? 0 : 1;
                    Uri requestUri = new Uri(url + "/tag-suggestions/" + filterStatus + "/" + ChecksumHelper.GetChecksumFor(stripFirstSlashFqdn) + "/" + Uri.EscapeDataString(text));
                    var result = await Web.GetUrlJsonAs<TagSuggestionsResponse>(_appInfo.HttpClient, _appInfo.GetHttpRequestTo(requestUri));

                    var suggestions = result;
                    if (suggestions?.Tags != null && suggestions.Tags.Length != 0)
                    {
                        // The query is deferred, so excluding tags and building references happen
                        // when the caller enumerates. The optimal highlight goes to the first item
                        // left after exclusion, and at most 3 are returned.
                        return suggestions.Tags
                            .Where(x => excludeTags == null || excludeTags.Any(y => x.Text.Equals(y.Text)) == false)
                            .Select((x, i) => new TagReference
                            {
                                CompositeText = x.Text,
                                Type = x.Type,
                                TagHighlight = (suggestions.FoundOptimal && i == 0) ? TagHighlight.OptimalSuggestion : TagHighlight.Rising
                            }).Take(3);
                    }
                }
            }
        }
        catch (Exception)
        { }
        // Empty when no server is known for the FQDN, the response has no tags, or the request
        // threw.
        return Enumerable.Empty<TagReference>();
    }

    /// <summary>
    /// True only when the cloud settings explicitly enable grouping; null settings count as off.
    /// </summary>
    private bool UseTagSeparators => State.SettingsSet?.CloudSettings?.GroupTagsByType == true;

    /// <summary>
    /// Rebuilds ViewingTags in grouped order with read-only header entries. It buckets tags by
    /// type, sorts each group, adds "Other", "Rating" and "Blacklist" groups for the rest, and then
    /// reconciles the live collection on the Marshaller task.
    /// </summary>
    internal void AddMissingSeparators(ObservableCollection<TagReference> ViewingTags, bool initialSelectedGrouping = false)
    {
        if (!this.UseTagSeparators)
        {
            return;
        }

        // Clone the collection for reference
        TagReference[] expectedOrder = null;
        lock (ViewingTags)
        {
            // Snapshot taken under the collection's lock, so the rest of the grouping works on a
            // stable copy.
            expectedOrder = ViewingTags.Select(x => x).ToArray();
        }

        // Create the tags filtered by specific TagTypes
        SortedList<TagType, List<TagReference>> dic = new SortedList<TagType, List<TagReference>>();
        List<TagReference> addedTags = new List<TagReference>();
        foreach (var item in TagTypesOrder)
        {
            List<TagReference> thisTagTypesOnly = new List<TagReference>();
            dic.Add(item, thisTagTypesOnly);
        }

        // Adds the Selected flag to each selected, non-blacklisted tag's Type, so those tags land
        // in the Selected group.
        if (initialSelectedGrouping)
        {
            foreach (var item in expectedOrder)
            {
                if (item.IsSelected && !item.IsBlacklisted && !item.IsTagSeparator)
                {
                    item.Type |= TagType.Selected;
                }
            }
        }

        foreach (var item in expectedOrder)
        {
            // Only tags whose SelectedOrDeterminantTagType is one of TagTypesOrder are bucketed;
            // blacklisted, separator and read-only tags fall to the leftover groups.
            if (dic.ContainsKey(item.SelectedOrDeterminantTagType) && !item.IsBlacklisted && !item.IsTagSeparator && !item.IsReadOnly)
            {
                dic[item.SelectedOrDeterminantTagType].Add(item);
            }
        }

        foreach (var listOfTags in dic.Values)
        {
            // Ordinal sort by Text within each group.
            listOfTags.Sort(delegate (TagReference a, TagReference b)
            {
                int compare = string.CompareOrdinal(a.Text, b.Text);
                return compare;
            });

            addedTags.AddRange(listOfTags);
        }

        // Recreate the order with tag separators
        List<TagReference> expectedOrder2 = new List<TagReference>();
        foreach (var item in TagTypesOrder)
        {
            if (dic[item].Count > 0)
            {
                switch (item)
                {
                    case TagType.Selected:
                        expectedOrder2.Add(new TagReference { Type = item, Text = "Current tag" + (dic[item].Count > 1 ? "s" : ""), IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
                        expectedOrder2.AddRange(dic[item]);
                        break;
                    case TagType.Artist:
                        expectedOrder2.Add(new TagReference { Type = item, Text = "Artist" + (dic[item].Count > 1 ? "s" : ""), IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
                        expectedOrder2.AddRange(dic[item]);
                        break;
                    case TagType.Copyright:
                        expectedOrder2.Add(new TagReference { Type = item, Text = "Copyright" + (dic[item].Count > 1 ? "s" : ""), IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
                        expectedOrder2.AddRange(dic[item]);
                        break;
                    case TagType.Character:
                        expectedOrder2.Add(new TagReference { Type = item, Text = "Character" + (dic[item].Count > 1 ? "s" : ""), IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
                        expectedOrder2.AddRange(dic[item]);
                        break;
                    case TagType.Species:
                        expectedOrder2.Add(new TagReference { Type = item, Text = "Species", IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
                        expectedOrder2.AddRange(dic[item]);
                        break;
                    default:
                        break;
                }
            }
        }

        // Everything not bucketed, minus separators: blacklisted, rating, read-only and unlisted
        // types.
        var missingTagReferences = expectedOrder.Except(addedTags).Where(x => x.IsTagSeparator == false);
        var missingOrderedTagReferences = missingTagReferences.Where(x => x.IsBlacklisted == false && x.Type != TagType.Rating).OrderBy(x => x.Text);
        var blacklistedOrderedTagReferences = missingTagReferences.Where(x => x.IsBlacklisted && x.Type != TagType.Rating).OrderBy(x => x.Text);
        var ratingsOrderedTagReferences = missingTagReferences.Where(x => x.Type == TagType.Rating).OrderBy(x => x.Text);

        // These queries are deferred, so every Count() call evaluates them again.
        if (missingOrderedTagReferences.Count() > 0)
        {
            expectedOrder2.Add(new TagReference { Type = TagType.UnknownI, Text = "Other" + (missingOrderedTagReferences.Count() > 1 ? "s" : ""), IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
            expectedOrder2.AddRange(missingOrderedTagReferences);
        }

        // Second pass for Metadata and then General, placed after the "Other" group.
        foreach (var item in TagTypesOrder)
        {
            if (dic[item].Count > 0)
            {
                switch (item)
                {
                    case TagType.General:
                        expectedOrder2.Add(new TagReference { Type = item, Text = "General", IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
                        expectedOrder2.AddRange(dic[item]);
                        break;
                    case TagType.Metadata:
                        expectedOrder2.Add(new TagReference { Type = item, Text = "Metadata", IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
                        expectedOrder2.AddRange(dic[item]);
                        break;
                    default:
                        break;
                }
            }
        }

        // Ratings come after the typed groups and before the blacklist.
        if (ratingsOrderedTagReferences.Count() > 0)
        {
            expectedOrder2.Add(new TagReference { Type = TagType.Rating, Text = "Rating" + (ratingsOrderedTagReferences.Count() > 1 ? "s" : ""), IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
            expectedOrder2.AddRange(ratingsOrderedTagReferences);
        }

        // Blacklisted tags always close the list.
        if (blacklistedOrderedTagReferences.Count() > 0)
        {
            expectedOrder2.Add(new TagReference { Type = TagType.UnknownI, Text = "Blacklist" + (blacklistedOrderedTagReferences.Count() > 1 ? "s" : ""), IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
            expectedOrder2.AddRange(blacklistedOrderedTagReferences);
        }

        Marshaller.MarshalTask(delegate
        {
            lock (ViewingTags)
            {
                // Compares entries by CompositeText and highlight, not by reference, and inserts
                // the expected entry where they differ. Example: viewing [x, y] with expected
                // [Header, x] becomes [Header, x, y], and the trim below then leaves [Header, x].
                for (int i = 0; i < expectedOrder2.Count; i++)
                {
                    if (ViewingTags.Count <= i)
                    {
                        ViewingTags.Add(expectedOrder2[i]);
                    }
                    else if (string.CompareOrdinal(expectedOrder2[i].CompositeText, ViewingTags[i].CompositeText) != 0 || expectedOrder2[i].TagHighlight != ViewingTags[i].TagHighlight)
                    {
                        if (expectedOrder2[i].CompositeText != ViewingTags[i].CompositeText || expectedOrder2[i].TagHighlight != ViewingTags[i].TagHighlight)
                        {
                            ViewingTags.Insert(i, expectedOrder2[i]);
                        }
                        else
                        {
                            ViewingTags.RemoveAt(i--);
                        }
                    }
                }

                // Removes leftovers pushed past the end by the inserts.
                while (ViewingTags.Count > expectedOrder2.Count)
                {
                    ViewingTags.RemoveAt(expectedOrder2.Count);
                }

                expectedOrder2 = null;
            }
        });
    }
}
