using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Common.Utils;

namespace Maps.Plugins.Manager
{
    /// <summary>
    /// Serves holder definitions from two places. One is the master XML files in
    /// holderDefinitionFolderPath. The other is a serialized copy (.dat) kept in each project
    /// folder. T is the concrete type that both are deserialized as.
    /// </summary>
    public abstract class PluginHolderProvider<T> where T : IPluginHolderDefinition
    {
        #region Fields
        protected string holderDefinitionFolderPath;
        protected IPluginDescriptor pluginDescriptor;
        #endregion

        #region Properties

        /// <summary>
        /// Gets GUID of the plugin instance.
        /// </summary>
        public Guid PluginGuid
        {
            get { return pluginDescriptor.PluginGuid; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// The master definition wins only when its DefinitionVersion is strictly greater than the
        /// stored copy's; in that case the project copy is rewritten. On equal versions the stored
        /// copy is kept. Returns null when neither exists.
        /// </summary>
        public IHolderDefinition GetHolderDefinition(IHolderInfo holder, string projectHolderDefinitionPath)
        {
            IHolderDefinition storedDefinition = LoadStoredHolderDefinition(holder, projectHolderDefinitionPath);
            IHolderDefinition holderDefinition = LoadHolderDefinition(holder);
            if (holderDefinition != null)
            {
                //use archived holder definition from holder file
                if (storedDefinition != null && holderDefinition.DefinitionVersion <= storedDefinition.DefinitionVersion)
                {
                    return storedDefinition;
                }

                //update archived holder definition 
                SaveHolderDefinition(holder, projectHolderDefinitionPath);
                return holderDefinition;

            }

            //otherwise use archived file
            return storedDefinition;
 
        }

        /// <summary>
        /// A null or empty stream gives null instead of a deserialization error. The stream must be
        /// seekable, because reading Length on one that is not throws NotSupportedException.
        /// </summary>
        public IHolderDefinition GetHolderDefinition(IHolderInfo holder, Stream storedDefinitionStream)
        {
            if (storedDefinitionStream != null && storedDefinitionStream.Length > 0)
            {
                return LoadHolderDefinition(storedDefinitionStream);
            }

            return null;
        }


        /// <summary>
        /// Rereads the master XML. If that file is missing, the definition is null and the save
        /// below fails when it reads FiducialDefinitions.
        /// </summary>
        public void SaveHolderDefinition(IHolderInfo holder, string projectHolderDefinitionPath)
        {
            IHolderDefinition holderDefinition = LoadHolderDefinition(holder);
            SaveHolderDefinition(holder, holderDefinition, projectHolderDefinitionPath);

        }

        /// <summary>
        /// Each fiducial's images are copied into projectHolderDefinitionPath/&lt;fiducialGuid&gt;/
        /// under fixed names that keep the source extension. The definition is repointed at those
        /// copies before it is serialized, so the .dat file refers only to files inside the
        /// project. Existing copies are overwritten.
        /// </summary>
        public void SaveHolderDefinition(IHolderInfo holder, IHolderDefinition holderDefinition, string projectHolderDefinitionPath)
        {
            string storageFile = DetermineHolderDefinitionProjectFilename(holder, projectHolderDefinitionPath);
            EnsureDirectoryExists(Path.GetDirectoryName(storageFile));

            foreach (var fiducial in holderDefinition.FiducialDefinitions.Values)
            {

                //Save images to projectHolderDefinitionPath/[fiducialGuid]
                string targetDirectory = Path.Combine(projectHolderDefinitionPath, fiducial.FiducialGuid.ToString());
                Directory.CreateDirectory(targetDirectory);

                //Reference image
                var refImageDef = fiducial.ReferenceImage as PluginReferenceImageDefinition;
                if (refImageDef != null)
                {
                    string newfilename = PluginReferenceImageDefinition.FiducialReferenceImageName + Path.GetExtension(refImageDef.FilePath);
                    string destination = Path.Combine(targetDirectory, newfilename);
                    // Copy first and reassign FilePath afterwards, because the copy still needs
                    // the old path as its source.
                    File.Copy(fiducial.ReferenceImage.FilePath, destination, true);
                    refImageDef.FilePath = destination;
                }

                //Guidance image
                if (fiducial.GuidanceImage != null)
                {
                    var guidanceImageDef = fiducial.GuidanceImage as PluginGuidanceImageDefinition;
                    string newfilename = PluginGuidanceImageDefinition.FiducialGuidanceImageName + Path.GetExtension(guidanceImageDef.FilePath);
                    string destination = Path.Combine(targetDirectory, newfilename);
                    File.Copy(fiducial.GuidanceImage.FilePath, destination, true);
                    guidanceImageDef.FilePath = destination;
                }
            }

            //Try copying the original xml holder definition file to the fiducial.

            var pluginHolderDefinition = holderDefinition as IPluginHolderDefinition;
            // The original XML is placed beside the .dat file under its own file name, overwriting
            // any earlier copy.
            if (pluginHolderDefinition != null && !string.IsNullOrEmpty(pluginHolderDefinition.OriginalDefinitionXmlFilePath))
            {
                File.Copy(pluginHolderDefinition.OriginalDefinitionXmlFilePath, Path.Combine(projectHolderDefinitionPath, Path.GetFileName(pluginHolderDefinition.OriginalDefinitionXmlFilePath)), true);
            }
            // FileMode.Create truncates a previous stored copy. GetStream opens a stream for every
            // mode other than Open.
            using (Stream stream = GetStream(storageFile, FileMode.Create))
            {      
                SaveHolderDefinition(holderDefinition, stream);
            }        
        }

        public void SaveHolderDefinition(IHolderInfo holder, IHolderDefinition holderDefinition, Stream localStoredDefinitionStream)
        {
            SaveHolderDefinition(holderDefinition, localStoredDefinitionStream);
        }

        /// <summary>
        /// The base returns null, not an empty list, so callers must handle null unless a subclass
        /// overrides this.
        /// </summary>
        public virtual IList<string> GetHolderDefinitionFiles()
        {
            return null;
        }

        #endregion

        /// <summary>
        /// Loads internal holder definition data.
        /// </summary>
        /// <param name="holderDefinitionPath">
        /// Path to the holder definition data.
        /// </param>
        /// <returns></returns>
        protected abstract IHolderDefinition LoadHolderDefinition(string holderDefinitionPath);

        /// <summary>
        /// For FileMode.Open, a missing file gives null instead of a FileNotFoundException. Other
        /// modes always construct a FileStream.
        /// </summary>
        protected Stream GetStream(string path, FileMode mode)
        {
            if (File.Exists(path) || mode != FileMode.Open)
            {
                return new FileStream(path, mode);
            }
            return null;
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing when the directory already exists, so this can be
        /// called unconditionally.
        /// </summary>
        protected void EnsureDirectoryExists(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Looks in holderDefinitionFolderPath/&lt;HolderGuid&gt;.xml and returns null when that
        /// file does not exist.
        /// </summary>
        protected IHolderDefinition LoadHolderDefinition(IHolderInfo holder)
        {
            IHolderDefinition holderDefinition = null;
            string holderMasterDefinitionFn = DetermineHolderDefinitionFilename(holder);
            string path = Path.Combine(holderDefinitionFolderPath, holderMasterDefinitionFn);
            if (File.Exists(path))
            {
               holderDefinition = LoadHolderDefinition(path);
            }

            return holderDefinition;
        }

        protected IHolderDefinition LoadStoredHolderDefinition(IHolderInfo holder, string projectHolderDefinitionPath)
        {
            IHolderDefinition holderDefinition = null;
            string storageFile = DetermineHolderDefinitionProjectFilename(holder, projectHolderDefinitionPath);
            // A using block over a null stream is legal in C#; Dispose is simply skipped.
            using (Stream stream = GetStream(storageFile, FileMode.Open))
            {

                if (stream != null)
                {
                    holderDefinition = DataContractSerializer.Deserialize<T>(stream); 
                }
            }

            // Image paths stored in the .dat file are rebased onto the current project folder,
            // keeping only the file name. This lets a moved project still find its images.
            // Example: stored "D:\old\<fiducialGuid>\ref.png" with project path "E:\p" becomes
            // "E:\p\<fiducialGuid>\ref.png".
            if (holderDefinition != null && holderDefinition.FiducialDefinitions != null)
            {
                foreach (var fiducial in holderDefinition.FiducialDefinitions.Values)
                {
                    //Images located in projectHolderDefinitionPath/[fiducialGuid]
                    string projectPath = Path.Combine(projectHolderDefinitionPath, fiducial.FiducialGuid.ToString());

                   //Reference image
                    var refImageDef = fiducial.ReferenceImage as PluginReferenceImageDefinition;
                    if (refImageDef != null)
                    {
                        string filename = Path.GetFileName(refImageDef.FilePath);
                        refImageDef.FilePath = Path.Combine(projectPath, filename);
                    }

                    //Guidance image
                    var guidanceImageDef = fiducial.GuidanceImage as PluginGuidanceImageDefinition;
                    if (guidanceImageDef != null)
                    {
                        string filename = Path.GetFileName(guidanceImageDef.FilePath);
                        guidanceImageDef.FilePath = Path.Combine(projectPath, filename);
                    }
                }
            }


            return holderDefinition;
        }

        protected IHolderDefinition LoadHolderDefinition(Stream stream)
        {
            return DataContractSerializer.Deserialize<T>(stream);
        }

        protected void SaveHolderDefinition(IHolderDefinition holderDefinition, Stream stream)
        {
            DataContractSerializer.Serialize(stream, holderDefinition, throwExceptions: false);

        }

        protected string DetermineHolderDefinitionFilename(IHolderInfo holder)
        {
            // Guid.ToString() gives the hyphenated 36-character form, e.g.
            // "3f2504e0-4f89-11d3-9a0c-0305e82c3301.xml". The master file and the project copy
            // share this GUID and differ only in extension.
            return string.Format("{0}.xml", holder.HolderGuid.ToString());
        }

        protected string DetermineHolderDefinitionProjectFilename(IHolderInfo holder, string projectHolderDefinitionPath)
        {
            string fileName = string.Format("{0}.dat", holder.HolderGuid.ToString());
            return Path.Combine(projectHolderDefinitionPath, fileName);            
        }

    }
}
