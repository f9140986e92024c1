/*
 * Empty public class whose constructor takes no arguments and does nothing.
 */
namespace MelvoLia
{
    public class HidApiMarker
    {
        public HidApiMarker()
        {
        }
    }
}
