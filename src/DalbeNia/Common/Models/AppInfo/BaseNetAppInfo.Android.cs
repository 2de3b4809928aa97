namespace DalbeNia.Common.Models.AppInfo
{
    public abstract partial class BaseNetAppInfo
    {
        /// <summary>The device's Android id, or "anonymous" when it has none.</summary>
        public string GetDeviceId(global::Android.Content.ContentResolver contentResolver)
        {
            var id = global::Android.Provider.Settings.Secure.GetString(contentResolver, global::Android.Provider.Settings.Secure.AndroidId);
            return string.IsNullOrWhiteSpace(id) ? "anonymous" : id;
        }
    }
}
