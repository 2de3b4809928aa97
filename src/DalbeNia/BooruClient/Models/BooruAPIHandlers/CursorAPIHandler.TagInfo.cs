namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    public partial class CursorAPIHandler
    {
        /// <summary>
        /// One tag of an entity, keyed "name#type" in <see cref="TagData.tags"/>; the handler reads
        /// the answer as JSON directly, so nothing of it is used yet.
        /// </summary>
        public class TagInfo
        {
        }
    }
}
