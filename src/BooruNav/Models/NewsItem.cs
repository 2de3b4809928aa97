using Emvvm = DalbeNia.Emvvm;

using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using DalbeNia.Common.Global;
using DalbeNia.Common.Helpers;
using System.Net.Http.Json;

namespace BooruNav.Models
{
    /// <summary>
    /// Opt-in mode: only members marked JsonProperty are read or written. The four link and
    /// sign-off values go through their properties under short keys, so their backing fields stay
    /// unmarked.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class NewsItem : Emvvm.Base.ObservableObject
    {
        [JsonProperty]
        private int id;
        [JsonProperty]
        private string title;
        [JsonProperty]
        private string text;
        [JsonProperty]
        private DateTime date;
        [JsonProperty]
        private string linkURL;
        //User Stuff:
        private string profilePictureUrl;
        private string regards;
        //Picture Stuff:
        private string thumbnailPictureUrl;
        private string imagePictureUrl;

        public int Id {
            get => id;
            set => SetProperty(ref id,value);
        }

        public string Title {
            get => title;
            set => SetProperty(ref title,value);
        }

        public string Text {
            get => text;
            set => SetProperty(ref text,value);
        }

        public DateTime Date {
            get => date;
            set => SetProperty(ref date,value);
        }

        public string LinkURL {
            get => linkURL;
            set => SetProperty(ref linkURL,value);
        }

        internal bool HasBeenRead {
            // Any id at or below the last read id counts as read, e.g. with 12 read, items 12 and
            // 5 are read and 13 is not. Throws if NewsManager or NewsHistory is still null.
            get => Id <= State.NewsManager!.NewsHistory!.LatestNewsReadId;
        }

        internal bool IsUnread {
            get => !HasBeenRead;
        }

        internal bool HasUser {
            // Both values are needed; a picture without a sign-off shows no user part.
            get => profilePictureUrl != null && regards != null;
        }

        internal bool HasPicture {
            get => thumbnailPictureUrl != null && imagePictureUrl != null;
        }

        /// <summary>
        /// These short keys must match the JSON names; renaming them drops the values on load.
        /// </summary>
        [JsonProperty("ppu")]
        internal string ProfilePictureUrl { 
            get => profilePictureUrl; 
            set => SetProperty(ref profilePictureUrl,value);
        }

        [JsonProperty("r")]
        internal string Regards { 
            get => regards; 
            set => SetProperty(ref regards,value);
        }

        [JsonProperty("tpu")]
        internal string ThumbnailPictureUrl { 
            get => thumbnailPictureUrl; 
            set => SetProperty(ref thumbnailPictureUrl,value);
        }

        [JsonProperty("ipu")]
        internal string ImagePictureUrl { 
            get => imagePictureUrl; 
            set => SetProperty(ref imagePictureUrl,value);
        }

        internal global::Android.Graphics.Color BackgroundColor {
            get {
                // Worked out on each get, so it follows the current read id.
                if(!HasBeenRead)
                {
                    return ColorHelper.PlatformColorFromHexString("#11efcf33");
                }
                else
                {
                    return global::Android.Graphics.Color.Transparent;
                }
            }
        }


        internal global::Android.Graphics.Color SeparatorColor {
            get {
                if(!HasBeenRead)
                {
                    return ColorHelper.PlatformColorFromHexString("#37efcf33");
                }
                else
                {
                    return ColorHelper.PlatformColorFromHexString("#ff3a3a3a");
                }
            }
        }
    }
}
