/*
 * Declares read-only holder contracts: a holder definition has a name, GUID, offset, timestamp and
 * version, and a Guid-keyed dictionary of fiducial definitions. Each fiducial definition has a
 * reference image and a guidance image, both given by file path. IHolderInfo and IFiducialInfo
 * expose just a GUID.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces
{
    public interface IHolderInfo
    {
        Guid HolderGuid { get; }
    }

    public interface IFiducialInfo
    {
        Guid FiducialGuid { get; }
    }

    public interface IFiducialAcquisitionInfo
    {
    }

    public interface IHolderDefinition
    {
        string Name { get; }
        Guid HolderGuid { get; }
        Position HolderOffset { get; }
        DateTime DefinitionTimeStamp { get; }
        Version DefinitionVersion { get; }
        IDictionary<Guid, IFiducialDefition> FiducialDefinitions { get; }
    }

    public interface IFiducialDefition
    {
        Guid FiducialGuid { get; }
        IFiducialReferenceImage ReferenceImage { get; }
        /// <summary>
        /// May be null; the example prints none in that case.
        /// </summary>
        IFiducialGuidanceImage GuidanceImage { get; }
    }

    public interface IFiducialReferenceImage
    {
        string FilePath { get; }
    }

    public interface IFiducialGuidanceImage
    {
        string FilePath { get; }
    }
}
