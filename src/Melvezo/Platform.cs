/*
 * Reports fixed platform values: threading is supported, the backend is Mono, and the remaining
 * flags are false. IsAOT is false because Backend never equals IL2CPP, and Initialize does
 * nothing.
 */
namespace Melvezo
{
    public class Platform
    {
        public static bool IsThreadSupported
        {
            get
            {
                return true;
            }
        }

        public static string Backend
        {
            get
            {
                return "Mono";
            }
        }

        public static bool IsAOT
        {
            get
            {
                return (Backend == "IL2CPP");
            }
        }

        public static bool IsRequiredGenericReificaton 
        {
            get
            {
                return (false);
            }
        }

        public static bool IsCloudBuilt
        {
            get
            {
                return false;
            }
        }

        public static void Initialize()
        {
        }
    }

}
