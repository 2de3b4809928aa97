/*
 * Loads, validates, caches and saves the app's settings as JSON in the data folder. SettingsJson
 * holds the last serialized form, so SaveSettings writes to disk only when the new serialization
 * differs from it. A semaphore lets only one save run at a time. LoadSettings falls back to a
 * fresh set with the Safebooru profile when the file is missing or unreadable. It then runs
 * EnsureSettingsAreValid, which removes malformed profiles and forces the default profile while
 * the agreement is unsigned.
 */
using Android.Content;
using BooruNav.Models.Settings;
using BooruNav.Services;
using DalbeNia.BooruClient.Models.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Models;
using DalbeNia.Common.Services;
using DalbeNia.Emvvm.Services;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BooruNav.Helpers
{
    public static class SettingsHelper
    {
        /// <summary>
        /// Created with one slot, so overlapping SaveSettings calls queue up and their
        /// compare-and-write steps never interleave.
        /// </summary>
        static SemaphoreSlim settingsSaveSemaphore = new SemaphoreSlim(1, 1);
        public static string SettingsJson { get; private set; }

        internal static void RebuildCacheWith(SettingsSet settingsSet)
        {
            var settings = new JsonSerializerSettings
            {
                Formatting = Formatting.None
            };

            // Uses the same unindented formatting as SaveSettings, so the cached string compares
            // equal to the next save of an unchanged set.
            SettingsJson = JsonConvert.SerializeObject(settingsSet, settings);
        }
        internal static void ClearCache()
        {
            SettingsJson = null;
        }


        /// <summary>
        /// The new state objects are assigned before saving, so the saves write the reset values.
        /// Settings are saved before the tags history, one after the other.
        /// </summary>
        internal static async Task ResetSettings()
        {
            State.SettingsSet = GetNewSettingsSet();
            State.TagsHistory = new Models.TagsHistory.TagsHistory();
            await SaveSettings(State.SettingsSet).ConfigureAwait(false);
            await TagsHistoryManager.SaveTagsHistory().ConfigureAwait(false);
        }

        public static async Task SaveSettings(SettingsSet settings)
        {
            await settingsSaveSemaphore.WaitAsync();
            try
            {
                var settingsObj = new JsonSerializerSettings
                {
                    Formatting = Formatting.None
                };

                var serializedJson = JsonConvert.SerializeObject(settings, settingsObj);

                // A null cache, as after ClearCache, always forces a write. Otherwise the ordinal
                // comparison skips writing an identical file.
                if (SettingsJson == null || string.Compare(SettingsJson, serializedJson) != 0)
                {
                    await FileManager.CreateFileAsyncSafe(AppFolder.Data, "Settings.json", System.Text.Encoding.UTF8.GetBytes(serializedJson));
                    // The cache is updated only after the file write returns. If it throws, the
                    // catch below swallows the exception, the cache keeps the old value, and the
                    // next save tries again.
                    SettingsJson = serializedJson;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                settingsSaveSemaphore.Release();
            }
        }

        public static SettingsSet GetNewSettingsSet()
        {
            var settings = new SettingsSet();

            AddAndSelectDefaultSafebooru(settings);

            return settings;
        }

        public static async Task<SettingsSet> LoadSettings()
        {
            SettingsSet settings = null;

            try
            {
                var serializedSettings = await FileManager.ReadFileToStringAsync(AppFolder.Data, "Settings.json");
                if (serializedSettings != null)
                {
                    settings = JsonConvert.DeserializeObject<SettingsSet>(serializedSettings);
                    // The raw file text is cached as it is. If its formatting differs from the
                    // compact serializer output, the first SaveSettings will rewrite the file even
                    // with no changes.
                    SettingsJson = serializedSettings;
                }
            }
            catch (Exception)
            {
            }

            if (settings == null)
            {
                settings = GetNewSettingsSet();
                SettingsJson = JsonConvert.SerializeObject(settings);
            }


            EnsureSettingsAreValid(settings);

            // Ensure correct type is deserialized
            foreach (var item in settings.RuntimeSettings.Tags)
            {
                var type = item.Type;
            }

            return settings;
        }

        /// <summary>
        /// Reuses an existing Safebooru profile with that exact host, matched by case-sensitive
        /// Equals, and creates one otherwise. The profile is then selected. Repeated calls add at
        /// most one such profile.
        /// </summary>
        public static void AddAndSelectDefaultSafebooru(SettingsSet settingsSet)
        {
            var existingSafebooru = settingsSet.CloudSettings.BooruProfiles.FirstOrDefault(x => x.BooruAPIHandler is SafebooruAPIHandler && x.FQDN.Equals("safebooru.org"));

            if (existingSafebooru == null)
            {
                existingSafebooru = new BooruProfile()
                {
                    BooruAPIHandler = new SafebooruAPIHandler(),
                    Name = "Safebooru",
                    Protocols = { "https", "http" },
                    FQDN = "safebooru.org"
                };
                settingsSet.CloudSettings.BooruProfiles.Add(existingSafebooru);
            }

            settingsSet.LocalSettings.SelectedBooruProfileItem = existingSafebooru;
        }

        public static bool IsDefaultSafebooruSelected(SettingsSet settingsSet)
        {
            // This matches through IsDefaultSafebooru, which also accepts a profile without an API
            // handler that is not one of the two sentinels. If no profile matches and nothing is
            // selected, null equals null and the result is true.
            var existingSafebooru = settingsSet.CloudSettings.BooruProfiles.FirstOrDefault(x => IsDefaultSafebooru(x));

            return existingSafebooru == settingsSet.LocalSettings.SelectedBooruProfileItem;
        }

        public static bool IsDefaultSafebooru(BooruProfile booruProfile)
        {
            // && binds tighter than ||, so this is true for a null profile, or for a handler-less
            // profile that is neither the add-new nor the edit sentinel from SettingsViewModel.
            if (booruProfile == null ||
                booruProfile.BooruAPIHandler == null &&
                booruProfile != ViewModels.SettingsViewModel.AddNewProfile &&
                booruProfile != ViewModels.SettingsViewModel.EditProfile)
                return true;

            return booruProfile.BooruAPIHandler is SafebooruAPIHandler && booruProfile.FQDN.Equals("safebooru.org");
        }

        private static void EnsureSettingsAreValid(SettingsSet settingsSet)
        {
            var isAnyChange = false;

            if (settingsSet?.CloudSettings?.BooruProfiles != null)
            {
                // ToList takes a snapshot first, so removing entries below does not change the
                // collection while it is being enumerated.
                var invalidInstances = settingsSet.CloudSettings.BooruProfiles.Where(x => x.Protocols == null || x.Protocols.Count == 0 || x.BooruAPIHandler == null).ToList();
                foreach (var invalidInstance in invalidInstances)
                {
                    settingsSet.CloudSettings.BooruProfiles.Remove(invalidInstance);
                }

                if (invalidInstances.Any())
                {
                    isAnyChange = true;
                }
            }

            // While the agreement is unsigned, any other selection is replaced by the default
            // Safebooru profile, which is added if missing.
            if (!settingsSet.CloudSettings.UCGAgreementHasBeenSigned && !IsDefaultSafebooruSelected(settingsSet))
            {
                AddAndSelectDefaultSafebooru(settingsSet);
                isAnyChange = true;
            }

            if (isAnyChange)
            {
                // The cache is set to the corrected set's serialization, so a later save compares
                // against the validated state rather than the file text.
                SettingsJson = JsonConvert.SerializeObject(settingsSet);
            }
        }
    }
}
