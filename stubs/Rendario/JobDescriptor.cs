// Stand-in for the maker's framework (Rendario.Applications.Perseus.Base): the descriptor every job is.
using System;
using System.Runtime.Serialization;
using Rendario.Applications.Common.Services;

namespace Rendario.Applications.Perseus.Base
{
    [DataContract(IsReference = true)]
    public class JobDescriptor
    {
        [DataMember]
        public Guid Guid { get; private set; } = Guid.NewGuid();

        [DataMember]
        public string DisplayName { get; protected set; }

        [DataMember]
        public bool UsesMicroscope { get; protected set; }

        [DataMember]
        public JobState JobState { get; set; }

        [DataMember]
        public double Progress { get; set; }
    }
}
