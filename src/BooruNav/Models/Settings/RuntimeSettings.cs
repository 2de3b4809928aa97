/*
 * Holds the current search tags and start page in memory. No member carries JsonProperty, so under
 * opt-in serialization nothing here is stored directly; LocalSettings persists both through its
 * proxies.
 */
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.Common.Helpers;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace BooruNav.Models.Settings
{
    [JsonObject(MemberSerialization.OptIn)]
    public class RuntimeSettings : BaseSettings
    {
        public ObservableCollection<TagReference> Tags
        {
            get => _tags;
            set
            {
                if (value != null)
                {
                    foreach (TagReference tr in value)
                        tr.Type = tr.Type & ~TagType.Downloaded;
                }
                _tags = value;
            }
        }
        private ObservableCollection<TagReference> _tags = new();

        public int StartFromPage { get; set; }
    }
}
