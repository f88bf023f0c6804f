// Does the MAPS application's part (through the stand-in in stubs/MapsHost) for a small plugin built on the library.
// Usage: dotnet run --project example [holder definition {HolderGuid}.xml] [project folder]
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Manager;
using MapsHost;
using Rendario.Applications.Perseus.HolderManager;

var host = new MapsApplication();
var pluginGuid = Guid.NewGuid();
// GetFullPath makes the path absolute, so GetDirectoryName below yields a real folder even when a
// bare file name is passed.
string definitionFile = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "holder", "7e5135bf-547e-4d07-96b9-19ba0855128a.xml"));
// Without a second argument, a fresh temporary folder prefixed maps-example is created on each
// run, so no definition from an earlier run is stored there.
string projectFolder = args.Length > 1 ? args[1] : Directory.CreateTempSubdirectory("maps-example").FullName;

Console.WriteLine("1. Holder definition");
IHolderInfo holderInfo;
// A full definition is built here only to read its GUID. A missing or unreadable file ends the run
// with the exception's message and exit code 1.
try
{
    // MAPS knows which holder is loaded; here its GUID is read from the definition file.
    holderInfo = new HolderInfo(new DemoHolderDefinition(definitionFile).HolderGuid);
}
catch (Exception e)
{
    Console.WriteLine(e.Message);
    return 1;
}
// The provider gets the folder that contains the definition file, and it gets the plugin GUID
// through the descriptor.
var provider = new DemoHolderProvider(new PluginDescriptor(pluginGuid), Path.GetDirectoryName(definitionFile));
var holder = provider.GetHolderDefinition(holderInfo, projectFolder);
if (holder == null)
{
    Console.WriteLine($"No definition {holderInfo.HolderGuid}.xml beside {definitionFile} and none stored in {projectFolder}.");
    return 1;
}
// Lengths are held in metres, so multiplying by 1e3 prints millimetres: an offset of 0.0025 m
// shows as 2.5 mm.
Console.WriteLine($"Holder '{holder.Name}' [{holder.HolderGuid}] version {holder.DefinitionVersion} of {holder.DefinitionTimeStamp:yyyy-MM-dd HH:mm:ss}, "
    + $"offset X {holder.HolderOffset.X.Meters * 1e3} mm, Y {holder.HolderOffset.Y.Meters * 1e3} mm, stored in {projectFolder}");
// The explicit loop type casts each dictionary value, so a fiducial of any other class would throw
// InvalidCastException.
foreach (DemoFiducialDefinition fiducial in holder.FiducialDefinitions.Values)
{
    var reference = (PluginReferenceImageDefinition)fiducial.ReferenceImage;
    // The pixel size times 1e9 gives nanometres, so 5e-9 m prints as 5. A null guidance image
    // prints as none.
    Console.WriteLine($"  Fiducial '{fiducial.Name}' [{fiducial.FiducialGuid}]: dwell time {((DemoParameters)fiducial.FiducialParameters).DwellTime}, "
        + $"reference image {reference.FilePath} ({reference.PixelSizeWidth.Meters * 1e9} nm pixels), guidance image {fiducial.GuidanceImage?.FilePath ?? "none"}");
}

Console.WriteLine("2. Tile-layer synchronisation");
// Both layers carry the plugin's GUID and start with the same column count, so changing the first
// shows whether the second follows.
var first = new TileLayer { DisplayName = "Overview", PluginGuid = pluginGuid, Columns = 2 };
var second = new TileLayer { DisplayName = "Detail", PluginGuid = pluginGuid, Columns = 2 };
host.LayersManager.Add(first);
host.LayersManager.Add(second);
using (var synchronizer = new DemoSynchronizer(pluginGuid))
{
    synchronizer.CreateNewSyncCollection(new List<ITileLayer> { first, second });
    first.Columns = 5;
    // While no dialog exists, LastDialog is null and null == false is false, so the wait runs the
    // full 10 seconds. A timeout is ignored.
    SpinWait.SpinUntil(() => host.Dialogs.LastDialog?.IsOpen == false, TimeSpan.FromSeconds(10));
    Console.WriteLine($"Columns of '{first.DisplayName}' set to {first.Columns}; '{second.DisplayName}' has {second.Columns}");
}

Console.WriteLine("3. Plugin data");
var cache = new TileLayerDataCache<DemoLayerData>(pluginGuid, host);
// The value is set through the cache and is then read back from the configuration provider below,
// after the save.
cache.GetOrCreateParameters(first).Brightness = 0.7;
host.Application.SaveProject();
Console.WriteLine($"The configuration provider holds brightness {host.Configuration.GetLayerData<DemoLayerData>(pluginGuid, first).Brightness} for '{first.DisplayName}'");

Console.WriteLine("4. Jobs");
var engine = new DemoEngine();
// Each job is started and then awaited for up to 10 seconds, until the engine has no current job.
// A timeout goes unnoticed, so the printed state may show a job still running.
foreach (var job in new JobBase[] { new ChamberOverviewJob(), new NavCamAcquisitionJob() })
{
    engine.Start(job);
    SpinWait.SpinUntil(() => engine.CurrentJob == null, TimeSpan.FromSeconds(10));
    // P0 prints a progress of 0.5 as 50 %.
    Console.WriteLine($"  {job.DisplayName}: {job.JobState}, progress {job.Progress:P0}; engine {engine.State}, '{engine.CurrentActivityDescription}'");
}
// The manager gets the plugin GUID and the host's configuration provider. The job is reloaded by
// its GUID, and the cast assumes the loaded job is a DemoJob.
var manager = new DemoJobManager(pluginGuid, host.Configuration);
var saved = new DemoJob("Acquire fiducials");
manager.SaveJob(saved);
var reloaded = (DemoJob)manager.LoadJob(saved.Guid);
Console.WriteLine($"  Saved and reloaded job '{reloaded.DisplayName}' [{reloaded.Guid}]");
return 0;

// The plugin's classes.
[DataContract]
public class DemoParameters
{
    [DataMember]
    public double DwellTime { get; set; }

    /// <summary>
    /// Reads the DwellTime child element of the given parameters node.
    /// </summary>
    public static DemoParameters Read(XmlNode node) => new DemoParameters { DwellTime = DefinitionUtils.ReadDouble(node.SelectSingleNode("DwellTime")) };
}

/// <summary>
/// IsReference writes shared objects once and refers to them afterwards. The KnownType list names
/// the concrete types that may appear behind base-typed members.
/// </summary>
[DataContract(IsReference = true)]
[KnownType(typeof(DemoFiducialDefinition)), KnownType(typeof(DemoParameters))]
[KnownType(typeof(PluginReferenceImageDefinition)), KnownType(typeof(PluginGuidanceImageDefinition))]
public class DemoHolderDefinition : PluginHolderDefinition<DemoParameters>
{
    public DemoHolderDefinition(string definitionFilePath) : base(definitionFilePath)
    {
    }

    protected override DemoParameters ReadAcquisitionParameters(XmlNode parametersNode) => DemoParameters.Read(parametersNode);

    /// <summary>
    /// Each fiducial receives the holder's parameters, which it falls back on.
    /// </summary>
    protected override PluginFiducialDefinition<DemoParameters> ReadFiducialDefinition(XmlNode node, DemoParameters holderParameters, string folder)
        => new DemoFiducialDefinition(node, holderParameters, folder);
}

[DataContract(IsReference = true)]
public class DemoFiducialDefinition : PluginFiducialDefinition<DemoParameters>
{
    public DemoFiducialDefinition(XmlNode node, DemoParameters holderParameters, string folder) : base(node, holderParameters, folder)
    {
    }

    /// <summary>
    /// A fiducial without its own parameters node returns the holder's object itself, so such
    /// fiducials share one instance and a change to it reaches all of them.
    /// </summary>
    protected override DemoParameters ReadAcquisitionParameters(XmlNode parametersNode, DemoParameters holderParameters)
        => parametersNode == null ? holderParameters : DemoParameters.Read(parametersNode);
}

public class DemoHolderProvider : PluginHolderProvider<DemoHolderDefinition>
{
    public DemoHolderProvider(IPluginDescriptor descriptor, string holderDefinitionFolder)
    {
        pluginDescriptor = descriptor;
        holderDefinitionFolderPath = holderDefinitionFolder;
    }

    protected override IHolderDefinition LoadHolderDefinition(string holderDefinitionPath) => new DemoHolderDefinition(holderDefinitionPath);
}

public class DemoSynchronizer : BaseTileLayerCollectionSynchronizer
{
    public DemoSynchronizer(Guid pluginGuid)
    {
        this.pluginGuid = pluginGuid;
    }

    /// <summary>
    /// A get-only property can still be assigned in the constructor, which is where the GUID comes
    /// from.
    /// </summary>
    public override Guid pluginGuid { get; }
}

[DataContract]
public class DemoLayerData : INotifyPropertyChanged
{
    private double brightness;

    public event PropertyChangedEventHandler PropertyChanged;

    [DataMember]
    public double Brightness
    {
        get => brightness;
        // PropertyChanged fires on every set, even when the value is unchanged.
        set
        {
            brightness = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Brightness)));
        }
    }
}

public class DemoEngine : JobEngineBase
{
    /// <summary>
    /// Each engine instance gets a new GUID.
    /// </summary>
    public override Guid EngineGuid { get; } = Guid.NewGuid();

    public override bool SupportsStop => false;

    /// <summary>
    /// Accepts only the two job types that the example runs.
    /// </summary>
    public override bool CanServeJob(IJob job) => job is ChamberOverviewJob || job is NavCamAcquisitionJob;

    /// <summary>
    /// There are no prerequisites: the method returns true and gives no callback.
    /// </summary>
    public override bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> tupleCallback)
    {
        tupleCallback = null;
        return true;
    }

    /// <summary>
    /// Names the job in the activity text and marks it half done. The cast holds for both served
    /// job types.
    /// </summary>
    protected override void AcquireCurrentJob()
    {
        CurrentActivityDescription = "Acquiring " + ((JobBase)CurrentJob).DisplayName;
        Progress = 0.5;
    }
}

[DataContract(IsReference = true)]
public class DemoJob : JobBase, IPersistableJob
{
    public DemoJob(string displayName)
    {
        DisplayName = displayName;
    }
}

public class DemoJobManager : JobManagerBase<DemoJob>
{
    public DemoJobManager(Guid pluginGuid, IConfigurationProvider configurationProvider) : base(pluginGuid, configurationProvider)
    {
    }

    /// <summary>
    /// Returns the job unchanged, with no further setup.
    /// </summary>
    public override DemoJob InitializeJob(DemoJob job) => job;
}
