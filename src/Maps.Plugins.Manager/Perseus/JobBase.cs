using System.Runtime.Serialization;
using Maps.Common.PerseusBase;
using Rendario.Applications.Common.Services;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Manager
{
    /// <summary>
    /// Common definition of jobs which can not be defined with the XML job descriptor
    /// </summary>
    [KnownType(typeof(Rendario.Applications.Perseus.Base.JobDescriptor))]
    [DataContract(IsReference = true)]
    public abstract class JobBase : Rendario.Applications.Perseus.Base.JobDescriptor, IJob
    {
        /// <summary>
        /// Default constructor. 
        /// </summary>
        protected JobBase()
        {
        }
    }
}
