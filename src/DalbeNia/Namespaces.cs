// Namespaces that some files import while using nothing from them yet. A namespace exists in C#
// only through a type in it (or in a namespace under it), so each leaf holds one empty marker.
namespace DalbeNia.AndroidCommon.Helpers { internal static class NamespaceMarker { } }
namespace DalbeNia.Booru.APIs { internal static class NamespaceMarker { } }
namespace DalbeNia.Booru.Models.Internal { internal static class NamespaceMarker { } }
namespace DalbeNia.Booru.Models.Posting { internal static class NamespaceMarker { } }
namespace DalbeNia.Booru.Models.Settings { internal static class NamespaceMarker { } }
namespace DalbeNia.Booru.Services.Api { internal static class NamespaceMarker { } }
namespace DalbeNia.Booru.Services.BooruAPIs { internal static class NamespaceMarker { } }
namespace DalbeNia.BooruClient.ApiHandlers { internal static class NamespaceMarker { } }
namespace DalbeNia.BooruClient.Exceptions { internal static class NamespaceMarker { } }
namespace DalbeNia.Common.Extensions { internal static class NamespaceMarker { } }
namespace DalbeNia.Common.Global { internal static class NamespaceMarker { } }
namespace DalbeNia.Common.PlatformUtils.Global { internal static class NamespaceMarker { } }
namespace DalbeNia.Common.Models.BooruApi.NormalizedRepresentations { internal static class NamespaceMarker { } }
namespace DalbeNia.Common.Models.Enums { internal static class NamespaceMarker { } }
namespace DalbeNia.Common.Models.XML { internal static class NamespaceMarker { } }
