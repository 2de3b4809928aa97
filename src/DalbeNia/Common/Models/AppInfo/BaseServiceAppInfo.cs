using DalbeNia.Common.Interfaces.AppInfo;

namespace DalbeNia.Common.Models.AppInfo
{
    /// <summary>
    /// An app with its own web site and API.
    /// </summary>
    public abstract class BaseServiceAppInfo : BaseNetAppInfo, IServiceAppInfo
    {
        /// <summary>The site's home page, ending with a separator.</summary>
        public abstract string SiteUrl { get; }

        /// <summary>The API root, without a trailing separator.</summary>
        public abstract string ApiUrl { get; }
    }
}
