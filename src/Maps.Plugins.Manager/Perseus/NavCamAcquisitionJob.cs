/*
 * Defines the job that acquires a NavCam image and uses the microscope.
 */
using Rendario.Applications.Common.Services;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Manager
{
    public class NavCamAcquisitionJob : JobBase
    {
        public NavCamAcquisitionJob()
        {
            DisplayName = "Acquire NavCam Image";
            UsesMicroscope = true;
        }
    }
}
