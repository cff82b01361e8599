// Stand-in for the maker's COM library CarAPIUtilities, which is not available here.
// RallaRix imports the namespace but uses none of its members; a namespace exists in an
// assembly only through a type, hence the one internal type below.
namespace CarAPIUtilities
{
    internal static class NamespaceAnchor
    {
    }
}
