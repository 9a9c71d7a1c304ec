/*
 * Holds one public method whose body is empty.
 */
namespace Melvezo
{

    public class Platform_iOS
    {
        public void NoWarning()
        {

        }
    }
}
