// Namespaces of the framework that the app imports without using any of their types yet.

namespace DalbeNia.Emvvm.Exceptions
{
    /// <summary>Marks the namespace of the framework's exceptions.</summary>
    internal static class NamespaceDoc { }
}

namespace DalbeNia.Emvvm.ViewModels
{
    /// <summary>Marks the namespace of the framework's stock view models.</summary>
    internal static class NamespaceDoc { }
}

namespace DalbeNia.Emvvm.Commands
{
    /// <summary>Marks the namespace of the framework's stock commands.</summary>
    internal static class NamespaceDoc { }
}

namespace DalbeNia.Emvvm.Attributes
{
    /// <summary>Marks the namespace of the framework's attributes.</summary>
    internal static class NamespaceDoc { }
}

namespace DalbeNia.Emvvm.Utils
{
    /// <summary>Marks the namespace of the framework's utilities.</summary>
    internal static class NamespaceDoc { }
}

namespace DalbeNia.Emvvm.Base.PageActionModels
{
    /// <summary>Marks the namespace of the framework's page action models.</summary>
    internal static class NamespaceDoc { }
}
