#if NETFRAMEWORK
namespace Polyfills;

/// <summary>Path.IsPathFullyQualified for .NET Framework, which has no package that serves it.</summary>
static partial class Polyfill
{
    extension(Path)
    {
        public static bool IsPathFullyQualified(string path)
        {
            if (path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/'))
            {
                return char.IsLetter(path[0]);
            }

            return path.Length >= 2 && (path[0] == '\\' || path[0] == '/') && (path[1] == '\\' || path[1] == '/');
        }
    }
}
#endif
