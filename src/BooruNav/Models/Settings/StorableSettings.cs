/*
 * Base for stored settings that records the version and date each was signed with; subclasses
 * override LatestVersion to change what a fresh object reports.
 */
using DalbeNia.Common.Helpers;
using Newtonsoft.Json;
using System;

namespace BooruNav.Models.Settings
{
    [JsonObject(MemberSerialization.OptIn)]

    public class StorableSettings : BaseSettings
    {
        protected virtual int LatestVersion => 1;
        [Obsolete]
        [JsonProperty("SignedWithDate")]
        public virtual DateTime SignedWithDateEX
        {
            set => SignedWithDate = value;
        }
        /// <summary>
        /// Defaults to 1 January of year 1, the same value as DateTime.MinValue.
        /// </summary>
        [JsonProperty("sws")] public virtual DateTime SignedWithDate { get; set; } = new DateTime(1,1,1,0,0,0); 
        private int signedWithVersion = 0;
        [JsonProperty("swv")]
        public virtual int SignedWithVersion
        {
            get
            {
                // 0 marks an unset version: the first read replaces it with LatestVersion, so
                // CloudSettings reports 2 and other subclasses 1. A loaded 0 is replaced the same
                // way.
                if (signedWithVersion == 0) signedWithVersion = LatestVersion;
                return signedWithVersion;
            }
            set => SetProperty(ref signedWithVersion, value);
        }
        [Obsolete]
        [JsonProperty("SignedWithVersion")]
        public virtual int SignedWithVersionEX
        {
            set => SetProperty(ref signedWithVersion, value);
        }

    }
}
