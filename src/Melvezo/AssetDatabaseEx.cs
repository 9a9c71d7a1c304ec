/*
 * Declares an empty AssetDatabaseEx class with no members.
 */
namespace Melvezo
{
    public class AssetDatabaseEx
    {
    }
}
