namespace DalbeNia.BooruClient.PageSources
{
    /// <summary>
    /// A tag as Danbooru's autocomplete answers it.
    /// </summary>
    internal class DanbooruTag
    {
        public string name { get; set; }
        public int category { get; set; }
        public int post_count { get; set; }
    }
}
