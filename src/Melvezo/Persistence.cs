/*
 * Nested Save and Load request types; Save carries a Target object.
 */
using Object = System.Object;

namespace Melvezo
{
    public class Persistence
    {
        public class Save : RequestBase { public System.Object Target; }
        public class Load : RequestBase { }
    }
}
