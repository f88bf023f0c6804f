// Stand-in for the MAPS application: the services it hands to plugins, plain and in memory. A method of a
// service raises the event the application would raise at that point.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using DataContractResolver = System.Runtime.Serialization.DataContractResolver;
using Maps.Common.Utils;
using Maps.Common.Services.LoggingService;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogService;
using Rendario.Applications.Common.Services;
using Rendario.Applications.Common.Services.PerformanceLoggingService;

namespace MapsHost
{
    public class LayersManagerService : ILayersManagerService
    {
        private readonly ConcurrentDictionary<Guid, ILayer> layers = new ConcurrentDictionary<Guid, ILayer>();

        public event EventHandler<LayerEventArgs> LayerRemoved;

        public void Add(ILayer layer)
        {
            layers[layer.Guid] = layer;
        }

        public void Remove(ILayer layer)
        {
            layers.TryRemove(layer.Guid, out _);
            LayerRemoved?.Invoke(this, new LayerEventArgs(layer));
        }

        public ILayer FindLayer(Guid layerGuid)
        {
            return layers.TryGetValue(layerGuid, out ILayer layer) ? layer : null;
        }
    }

    public class ProjectManagerService : IProjectManagerService
    {
        public event EventHandler CurrentProjectChanged;

        public void ChangeProject()
        {
            CurrentProjectChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ApplicationService : IApplicationService
    {
        public event EventHandler CurrentProjectChanging;
        public event EventHandler Closing;
        public event EventHandler CurrentProjectWillBeSaved;

        public void SaveProject()
        {
            CurrentProjectWillBeSaved?.Invoke(this, EventArgs.Empty);
        }

        public void ChangeProject()
        {
            CurrentProjectChanging?.Invoke(this, EventArgs.Empty);
        }

        public void Close()
        {
            Closing?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Keeps the plugins' layer and project data in memory, serialized, keyed by plugin GUID and layer or data GUID.
    /// </summary>
    public class ConfigurationProvider : IConfigurationProvider
    {
        private readonly ConcurrentDictionary<(Guid, Guid), byte[]> store = new ConcurrentDictionary<(Guid, Guid), byte[]>();

        public T GetLayerData<T>(Guid pluginGuid, ILayerPluginInfo layer, DataContractResolver resolver = null) where T : class
        {
            return Read<T>(pluginGuid, layer.Guid, resolver);
        }

        public void StoreLayerData(Guid pluginGuid, ILayerPluginInfo layer, object data)
        {
            StoreProjectData(pluginGuid, layer.Guid, data);
        }

        public void DeleteLayerData(Guid pluginGuid, ILayerPluginInfo layer)
        {
            DeleteProjectData(pluginGuid, layer.Guid);
        }

        public T GetProjectData<T>(Guid pluginGuid, Guid id)
        {
            return Read<T>(pluginGuid, id, null);
        }

        public void StoreProjectData(Guid pluginGuid, Guid id, object data)
        {
            using (var stream = new MemoryStream())
            {
                DataContractSerializer.Serialize(stream, data, throwExceptions: true);
                store[(pluginGuid, id)] = stream.ToArray();
            }
        }

        public void DeleteProjectData(Guid pluginGuid, Guid id)
        {
            store.TryRemove((pluginGuid, id), out _);
        }

        private T Read<T>(Guid pluginGuid, Guid id, DataContractResolver resolver)
        {
            return store.TryGetValue((pluginGuid, id), out byte[] data)
                ? DataContractSerializer.Deserialize<T>(new MemoryStream(data), resolver)
                : default(T);
        }
    }

    public class DialogService : IDialogService
    {
        public WaitingDialog LastDialog { get; private set; }

        public IProgressDialog ShowWaitingDialog(string message, string title)
        {
            return LastDialog = new WaitingDialog();
        }
    }

    /// <summary>
    /// A waiting dialog that keeps its description and progress; it is open until disposed.
    /// </summary>
    public class WaitingDialog : IProgressDialog, IProgressDialogContent
    {
        public bool IsOpen { get; private set; } = true;

        public IProgressDialogContent Content => this;

        public string Description { get; set; }

        public double Progress { get; private set; }

        public void UpdateProgress(double progress)
        {
            Progress = progress;
        }

        public void Dispose()
        {
            IsOpen = false;
        }
    }

    public class ConsoleLogging : ILoggingService, IPerformanceLoggingService
    {
        public void LogInfo(string message, Originator originator)
        {
            Console.WriteLine($"[{originator}] {message}");
        }

        public void LogWarning(string message, Originator originator)
        {
            Console.WriteLine($"[{originator}] Warning: {message}");
        }

        public void LogError(string message, Originator originator, Exception exception)
        {
            Console.WriteLine($"[{originator}] Error: {message} {exception?.Message}");
        }

        public IPerformanceLog Log(string tag, Originator originator, params string[] param)
        {
            return new PerformanceLog($"[{originator}] {tag}");
        }

        private class PerformanceLog : IPerformanceLog
        {
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();
            private readonly string tag;

            public PerformanceLog(string tag)
            {
                this.tag = tag;
            }

            public void Dispose()
            {
                Console.WriteLine($"{tag}: {stopwatch.ElapsedMilliseconds} ms");
            }
        }
    }
}
