// Stand-in for the ASCOM Platform: the astrometry utilities, of which the driver only creates and
// disposes one.
namespace ASCOM.Astrometry
{
}

namespace ASCOM.Astrometry.AstroUtils
{
    public class AstroUtils
    {
        public void Dispose()
        {
        }
    }
}
