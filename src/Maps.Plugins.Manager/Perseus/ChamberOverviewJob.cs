/*
 * Acquisition job for a chamber overview, marked as using the microscope.
 */
namespace Maps.Plugins.Manager
{
    public class ChamberOverviewJob : JobBase
    {
        public ChamberOverviewJob()
        {
            DisplayName = "Acquire Chamber Overview";
            UsesMicroscope = true;
        }
    }
}
