/*
 * Initializes the persistence system through one static call that passes a default-constructed
 * setting.
 */
using Melvezo;

namespace Melvezo
{
    public class ProtoServer
    {
        #region System Initializer

        public static void InitializePersistencySystem()
        {
            var setting = new PersistenceSystem.Setting();

            PersistenceSystem.Initialize(setting);
        }

        #endregion
    }
}
