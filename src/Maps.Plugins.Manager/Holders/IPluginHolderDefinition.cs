using System.Xml.Schema;
using Rendario.Types;
using Maps.Common.Services.LoggingService;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Manager.Properties;
using Maps.Common.Services;

namespace Maps.Plugins.Manager
{
    /// <summary>
    /// Holder definition that also records where its definition.xml was last loaded or saved; the
    /// path is null for definitions built in code.
    /// </summary>
    public interface IPluginHolderDefinition : IHolderDefinition
    {
        /// <summary>
        /// gets or sets the file path for definition.xml on the plugin system the last time
        /// the definition was loaded or saved to file.  Set to null if definition wasn't loaded from a file.
        /// but instead was created programmatically.
        /// </summary>
        string OriginalDefinitionXmlFilePath { get; set; }
    }
}
