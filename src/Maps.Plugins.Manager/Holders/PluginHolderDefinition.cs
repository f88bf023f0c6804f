using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.HolderManager;
using Maps.Plugins.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Maps.Plugins.Manager
{
    /// <summary>
    /// Implements IHolderDefinition interface for use with plugins. 
    /// </summary>
    /// <typeparam name="T">
    /// The type of the acquisition parameters for the holder to be used. These settings apply to all the holder's fiducials.
    /// </typeparam>
    [DataContract(IsReference = true)]
    public abstract class PluginHolderDefinition<T> : IPluginHolderDefinition, IHolderDefinition where T : class
    {

        /// <summary>
        /// The holder definition folder.
        /// </summary>
        private string holderDefinitionFolder;

        #region Constructors
        
        /// <summary>
        /// Initializes a new <code>PluginHolderDefinition</code> instance.
        /// </summary>
        /// <param name="definitionFilePath">
        /// Path to a file containing definition of a holder.
        /// </param>
        public PluginHolderDefinition(string definitionFilePath)
        {
            // Set before the try, so the path is kept even when reading fails.
            OriginalDefinitionXmlFilePath = definitionFilePath;
            try
            {

                // Relative image paths in the fiducial definitions are resolved against this
                // folder.
                holderDefinitionFolder = Path.GetDirectoryName(definitionFilePath);
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(definitionFilePath);

                XmlNode rootNode = xDoc.DocumentElement;

                Name = DefinitionUtils.ReadName(rootNode);
                // Reset before reading, so the error message below adds a GUID only after one has
                // been read.
                HolderGuid = Guid.Empty;
                HolderGuid = DefinitionUtils.ReadGuid(rootNode);

                // Optional. When absent, null is passed to every fiducial reader as the
                // holder-level parameters.
                XmlNode acqParamsNode = rootNode.SelectSingleNode("AcquisitionParameters");
                if (acqParamsNode != null)
                {
                    // Abstract call made from the base constructor. It runs before the derived
                    // constructor body, so fields set there are not yet assigned when it executes.
                    globalFiducialParameters = ReadAcquisitionParameters(acqParamsNode);
                }
                else
                {
                    globalFiducialParameters = null;
                }

                FiducialDefinitions = new Dictionary<Guid, IFiducialDefition>();
                XmlNodeList fdNodes = rootNode.SelectNodes("FiducialDefinitions/Fiducial");
                foreach (XmlNode fNode in fdNodes)
                {
                    // The same constructor-order rule applies to this derived reader. A second
                    // fiducial with the same GUID makes Add throw, which ends the whole read.
                    var fiducial = ReadFiducialDefinition(fNode, globalFiducialParameters, holderDefinitionFolder);
                    FiducialDefinitions.Add(fiducial.FiducialGuid, fiducial);

                }

                //Timestamp
                XmlNode timestampNode = rootNode.SelectSingleNode("DefinitionTimeStamp");
                if (timestampNode != null)
                {
                    try
                    {
                        // Surrounding whitespace is trimmed; otherwise the text must match the
                        // pattern exactly under the invariant culture. Any parse failure is
                        // reported with the format message instead of the original error.
                        DefinitionTimeStamp = DateTime.ParseExact( timestampNode.InnerText.Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        throw new Exception("Incorrect format of timestamp. Use yyyy-MM-dd HH:mm:ss.");
                    }
                }
                else
                {
                    // The timestamp is required.
                    throw new Exception("Timestamp not defined.");
                }

                //Definition version
                DefinitionVersion = DefinitionUtils.ReadVersion(rootNode, "DefinitionVersion", "Definition version missing.",
                    "Incorrect specification of the definition version");

                //Holder offset.
                XmlNode offsetNode = rootNode.SelectSingleNode("HolderOffset");
                HolderOffset = (DefinitionUtils.ReadPosition(offsetNode, "Holder offset definition error", false,
                    new Position(default(Length), default(Length), default(Length), default(Angle), null, null)))
                    .Value;
            }
            catch (Exception e)
            {
                // Every failure above is rethrown wrapped, with the original as inner exception.
                // Messages chain through the nested readers, e.g. "Cannot read definition of
                // holder [guid]. Error:", a line break, then "Cannot read definition of fiducial
                // 'F1' [guid]. Missing reference image definition".
                StringBuilder msgBuilder = new StringBuilder("Cannot read definition of holder");
                if (HolderGuid != Guid.Empty)
                {
                    msgBuilder.Append(string.Format(" [{0}]", HolderGuid.ToString()));
                }              
                msgBuilder.Append(string.Format(". Error:\r\n{0}", e.Message));
                throw new Exception(msgBuilder.ToString(), e);
            }
        }

        /// <summary>
        /// Initializes a new <code>PluginHolderDefinition</code> instance.
        /// </summary>
        /// <param name="holderDefinition">
        /// <code>PluginHolderDefinition</code> instance holding the holder definition.
        /// </param>
        public PluginHolderDefinition(IHolderDefinition holderDefinition)
        {
            // A null source gives an empty definition with no fiducials.
            FiducialDefinitions = new Dictionary<Guid, IFiducialDefition>();

            if (holderDefinition != null)
            {
                Name = holderDefinition.Name;
                HolderGuid = holderDefinition.HolderGuid;
                DefinitionTimeStamp = holderDefinition.DefinitionTimeStamp;
                DefinitionVersion = holderDefinition.DefinitionVersion;
                HolderOffset = holderDefinition.HolderOffset;
                foreach (IFiducialDefition fidDef in holderDefinition.FiducialDefinitions.Values)
                {
                    // The same fiducial objects are shared with the source, not copied.
                    FiducialDefinitions.Add(fidDef.FiducialGuid, fidDef);
                }
            }

        }

        /// <summary>
        /// Initializes a new instance of the <code>PluginHolderDefinition</code>.
        /// </summary>
        public PluginHolderDefinition()
        {
            // Only FiducialDefinitions is initialized; every other member keeps its default.
            FiducialDefinitions = new Dictionary<Guid, IFiducialDefition>();   
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets fiducial definitions for all the registered fiducials.
        /// </summary>
        [DataMember]
        public IDictionary<Guid, IFiducialDefition> FiducialDefinitions
        {
            // DataContractSerializer does not run constructors, so a deserialized instance gets
            // this dictionary only from the serialized data. IsReference on the contract keeps
            // shared objects shared across serialization.
            get; private set;
        }

        /// <summary>
        /// Gets the holder name.
        /// </summary>
        [DataMember]
        public string Name
        {
            get; private set;
        }

        /// <summary>
        /// Gets the holder GUID.
        /// </summary>
        [DataMember]
        public Guid HolderGuid
        {
            get; private set;
        }

        /// <summary>
        /// Gets the holder offset from its original position. 
        /// </summary>
        [DataMember]
        public Position HolderOffset
        {
            get; private set;
        }

        /// <summary>
        /// Gets the time of the definition's creation. 
        /// </summary>

        [DataMember]
        public DateTime DefinitionTimeStamp
        {
            get; private set;
        }

        /// <summary>
        /// Gets the version of the holder definition.
        /// </summary>
        [DataMember]
        public Version DefinitionVersion
        {
            get; private set;
        }
        #endregion

        /// <summary>
        /// Reads XML node containing acquisition parameters.
        /// </summary>
        /// <param name="parametersNode">
        /// XML node containing acquisition parameters.
        /// </param>
        /// <returns>
        /// Instance of acquisition parameters.
        /// </returns>
        protected abstract T ReadAcquisitionParameters(XmlNode parametersNode);

        /// <summary>
        /// Reads XML node containing definition of fiducial.
        /// </summary>
        /// <param name="fiducialDefinitionNode">
        /// XML node containing fiducial definition.
        /// </param>
        /// <param name="masterFiducialParameters">
        /// Master fiducial parameters. 
        /// </param>
        /// <param name="holderDefinitionFolderPath">
        /// Path to the carrier holder folder.
        /// </param>
        /// <returns>
        /// </returns>
        protected abstract PluginFiducialDefinition<T> ReadFiducialDefinition(XmlNode fiducialDefinitionNode, T masterFiducialParameters, string holderDefinitionFolderPath);


        /// <summary>
        /// Private members marked DataMember are serialized too, so the holder-level parameters
        /// travel with the instance.
        /// </summary>
        [DataMember]
        private T globalFiducialParameters;

        /// <summary>
        /// Gets or sets path to the original XML file holding the holder definition.
        /// </summary>
        [DataMember]
        public string OriginalDefinitionXmlFilePath { get; set; }
    }

    /// <summary>
    /// Implements IFiducialDefinition interface for use with plugins.
    /// </summary>
    /// <typeparam name="T">
    /// Type of the acquisition parameters used to acquire fiducial from holder.
    /// </typeparam>
    [DataContract(IsReference = true)]
    public abstract class PluginFiducialDefinition<T> : IFiducialDefition where T: class
    {
        #region Constructors

        /// <summary>
        /// Initializes a new <code>PluginFiducialDefinition</code> instance.
        /// </summary>
        /// <param name="definitionNode">
        /// The node containing a definition of the fiducial.
        /// </param>
        /// <param name="holderFiducialParameters">
        /// Fiducial parameters specified at the holder level.
        /// </param>
        /// <param name="holderDefinitionFolderPath">
        /// The holder definition folder.
        /// </param>
        public PluginFiducialDefinition(XmlNode definitionNode, T holderFiducialParameters, string holderDefinitionFolderPath)
        {
            try
            {
                Name = DefinitionUtils.ReadName(definitionNode);
                // Read early so the error message below can name the fiducial.
                FiducialGuid = DefinitionUtils.ReadGuid(definitionNode, "Guid");
                PromptForUser = DefinitionUtils.ReadBool(definitionNode, "PromptForUser", true, false);
                // Optional; RequiredStageAngle stays null when it is not given.
                var stageAngle = DefinitionUtils.ReadAngle(definitionNode, "RequiredStageAngle", null, "Invalid definition of the required stage angle", true, null);
                if (stageAngle != null)
                {
                    RequiredStageAngle = stageAngle.ToBase();
                }
                else
                {
                    RequiredStageAngle = null;
                }



                //Acquisition parameters
                XmlNode parametersNode = definitionNode.SelectSingleNode("AcquisitionParameters");
                // Both arguments may be null: the node when the fiducial has no
                // AcquisitionParameters element, the master when the holder has none.
                FiducialParameters = ReadAcquisitionParameters(parametersNode, holderFiducialParameters);

                //Reference image
                XmlNode refImageNode = definitionNode.SelectSingleNode("ReferenceImage");
                // A reference image is required; a guidance image is optional.
                if (refImageNode == null)
                {
                    throw new Exception("Missing reference image definition");
                }
                ReferenceImage = new PluginReferenceImageDefinition(refImageNode, FiducialGuid, holderDefinitionFolderPath);

                //Guidance image
                XmlNode guidanceImageNode = definitionNode.SelectSingleNode("GuidanceImage");
                if (guidanceImageNode == null)
                {
                    GuidanceImage = null;
                }
                else
                {
                    GuidanceImage = new PluginGuidanceImageDefinition(guidanceImageNode, FiducialGuid, holderDefinitionFolderPath);
                }
            }
            catch (Exception e)
            {
                StringBuilder msgBuilder = new StringBuilder("Cannot read definition of fiducial");
                if (Name != null)
                {
                    msgBuilder.Append(string.Format(" '{0}'", Name));
                }
                if (FiducialGuid != System.Guid.Empty)
                {
                    msgBuilder.Append(string.Format(" [{0}]", FiducialGuid.ToString()));
                }
                msgBuilder.Append(string.Format(". {0}", e.Message));
                // The new exception carries only the message text. The holder constructor wraps it
                // again with its own prefix.
                throw new Exception(msgBuilder.ToString());
            }
        }

        /// <summary>
        /// Initializes a new <code>PluginFiducialDefinition</code> instance.
        /// </summary>
        /// <param name="fiducial">
        /// Instance of the <code>IFiducial</code> containing the fiducial's general information. 
        /// </param>
        /// <param name="parameters">
        /// Instance of the fiducial acquisition parameters.
        /// </param>
        public PluginFiducialDefinition(IFiducialInfo fiducial, T parameters)
        {
            // Only the GUID and the parameters are set. Name, both images and RequiredStageAngle
            // stay null, and PromptForUser stays false.
            FiducialGuid = fiducial.FiducialGuid;
            FiducialParameters = parameters;
        }

        #endregion

        #region Properties 

        /// <summary>
        /// Gets name of the fiducial.
        /// </summary>
        [DataMember]
        public string Name
        {
            get; protected set;
        }

        /// <summary>
        /// Gets unique GUID identifying the fiducial.
        /// </summary>
        /// <remarks>
        /// The same GUID must be specified for the corresponding fiducials in all other holders which share this fiducial.
        /// </remarks>
        [DataMember]
        public Guid FiducialGuid
        {
            get; protected set;
        }

        /// <summary>
        /// Gets fiducial reference image data.
        /// </summary>
        [DataMember]
        public IFiducialReferenceImage ReferenceImage
        {
            get; private set;
        }

        /// <summary>
        /// Gets fiducial guidance image data.
        /// </summary>
        [DataMember]
        public IFiducialGuidanceImage GuidanceImage
        {
            get; private set; 
        }

        /// <summary>
        /// Gets a value indicating whether user should confirm the indicated fiducial location.
        /// </summary>
        [DataMember]
        public bool PromptForUser
        {
            get; private set;
        }



        /// <summary>
        /// Gets fiducial specific parameters.
        /// </summary>
        [DataMember]
        public object FiducialParameters
        {
            get; protected set;
        }

        /// <summary>
        /// Gets stage angle during fiducial re-acquisition.
        /// </summary>
        [DataMember]
        public Angle? RequiredStageAngle
        {
            get; private set;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Reads XML node containing acquisition parameters.
        /// </summary>
        /// <param name="parametersNode">
        /// Node containing acquisition parameters.
        /// </param>
        /// <param name="masterParameters">
        /// Fiducial parameters specified at the holder level.
        /// </param>
        /// <returns>
        /// Instance of fiducial specific acquisition parameters class.
        /// </returns>
        protected abstract T ReadAcquisitionParameters(XmlNode parametersNode, T masterParameters);
        #endregion

    }

    /// <summary>
    /// Class implementing IFiducialReference interface for use with plugins.
    /// </summary>
    [DataContract(IsReference = true)]
    public class PluginReferenceImageDefinition : IFiducialReferenceImage
    {
        #region Fields
        public const string FiducialReferenceImageName = "ReferenceImage";
        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <code>PluginReferenceImageDefinition</code>.
        /// </summary>
        /// <param name="definitionNode">
        /// Node containing the reference image definition.
        /// </param>
        /// <param name="fiducialGuid">
        /// GUID of the fiducial containing the reference tile.
        /// </param>
        /// <param name="holderDefinitionFolderPath">
        /// The holder definition folder.
        /// </param>
        public PluginReferenceImageDefinition(XmlNode definitionNode, Guid fiducialGuid, string holderDefinitionFolderPath)
        {
            try
            {
                // Read first, so the error message below can name the image.
                ReferenceImageGuid = DefinitionUtils.ReadGuid(definitionNode);
                PixelSizeWidth = DefinitionUtils.ReadLength(definitionNode, "PixelSizeWidth", "Missing pixel size definition.",
                    "Invalid pixel size value.").ToBase();

                //File path
                XmlNode imageFileNode = definitionNode.SelectSingleNode("FilePath");
                if (imageFileNode == null)
                {
                    throw new Exception("Missing file path.");
                }
                // Surrounding whitespace is trimmed, so an empty or whitespace-only value counts
                // as missing.
                string unqualPath = imageFileNode.InnerText.Trim();
                if (string.IsNullOrEmpty(unqualPath))
                {
                    throw new Exception("Missing file path");
                }
                // The first try is relative to the holder folder, e.g. folder "defs" and "ref.tif"
                // give "defs/ref.tif". Path.Combine returns an absolute unqualPath unchanged.
                FilePath = Path.Combine(holderDefinitionFolderPath, unqualPath);
                //Fallback to original location.
                if (!System.IO.File.Exists(FilePath))
                {
                    // The second try is a subfolder named after the fiducial GUID,
                    // "defs/{guid}/ref.tif". If neither file exists, reading fails.
                    FilePath = Path.Combine(holderDefinitionFolderPath, fiducialGuid.ToString(), unqualPath);
                }
                if (!System.IO.File.Exists(FilePath))
                {
                    throw new Exception("The image file cannot be found.");
                }


                //Matching threshold
                XmlNode thresholdNode = definitionNode.SelectSingleNode("Threshold");
                // Optional; stays null when the element is absent.
                MatchingThreshold = null;
                if (thresholdNode != null)
                {
                    try
                    {
                        MatchingThreshold = DefinitionUtils.ReadDouble(thresholdNode);
                        if (MatchingThreshold.Value < 0.0 || MatchingThreshold.Value > 1.0)
                        {
                            // Caught by the handler below, so read errors and out-of-range values
                            // share one message. The range is 0.0 to 1.0 inclusive.
                            throw new Exception();
                        }
                    }
                    catch
                    {
                        throw new Exception("Invalid treshold definition. It must be a double value between 0.0 and 1.0.");
                    }
                }

                Rotation = DefinitionUtils.ReadAngle(definitionNode, "Rotation", "", "Invalid Rotation value",
                    true, new Rendario.Types.Angle(0,  Rendario.Types.AngleUnit.Degrees)).ToBase();
            }
            catch (Exception e)
            {
                StringBuilder msgBuilder = new StringBuilder("Cannot read definition of reference image");
                // Checked so the message names the image only once its GUID has been read.
                if (ReferenceImageGuid != Guid.Empty)
                {
                    msgBuilder.Append(string.Format(" [{0}]", ReferenceImageGuid.ToString()));
                }               
                msgBuilder.Append(string.Format(". {0}", e.Message));
                throw new Exception(msgBuilder.ToString());              
            }
        }

        #endregion

        #region Properties


        /// <summary>
        /// Gets unique GUID identifying the reference image.
        /// </summary>
        [DataMember]
        public Guid ReferenceImageGuid
        {
            get; private set;
        }

        /// <summary>
        /// Gets or sets path to the reference image.
        /// </summary>
        [DataMember]
        public string FilePath
        {
            get; set;
        }

        /// <summary>
        /// Gets physical size of the pixel.
        /// </summary>
        [DataMember]
        public Length PixelSizeWidth
        {
            get; private set;
        }

        /// <summary>
        /// Gets Treshold to be applied by pattern matching functionality.
        /// </summary>
        [DataMember]
        public Double? MatchingThreshold
        {
            get; private set;
        }

        /// <summary>
        /// Gets Rotation used when using the reference image
        /// </summary>
        [DataMember]
        public Angle Rotation
        {
            get; private set;
        }

        #endregion

  
    }

    /// <summary>
    /// Class implementing IFiducialGuidance interface for use with plugins.
    /// </summary>
    [DataContract(IsReference = true)]
    public class PluginGuidanceImageDefinition : IFiducialGuidanceImage
    {
        #region Fields
        public const string FiducialGuidanceImageName = "GuidanceImage";
        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <code>PluginGuidanceImageDefinition</code>.
        /// </summary>
        /// <param name="definitionNode">
        /// Node containing the guidance image definition.
        /// </param>
        /// <param name="fiducialGuid">
        /// GUID of the fiducial containing the guidance image.
        /// </param>
        /// <param name="holderDefinitionFolderPath">
        /// The holder definition folder.
        /// </param>
        public PluginGuidanceImageDefinition(XmlNode definitionNode, Guid fiducialGuid, string holderDefinitionFolderPath)
        {
            try
            {
                GuidanceImageGuid = DefinitionUtils.ReadGuid(definitionNode);

                //File path
                XmlNode imageFileNode = definitionNode.SelectSingleNode("FilePath");
                if (imageFileNode == null)
                {
                    throw new Exception("Missing file path.");
                }
                string unqualPath = imageFileNode.InnerText.Trim();
                if (string.IsNullOrEmpty(unqualPath))
                {
                    throw new Exception("Missing file path");
                }
                // Unlike the reference image path, this path is not checked for existence and has
                // no GUID-subfolder fallback.
                FilePath = Path.Combine(holderDefinitionFolderPath, unqualPath);
            }
            catch (Exception e)
            {
                StringBuilder msgBuilder = new StringBuilder("Cannot read definition of reference image");
                if (GuidanceImageGuid != Guid.Empty)
                {
                    msgBuilder.Append(string.Format(" [{0}]", GuidanceImageGuid.ToString()));
                }
                msgBuilder.Append(string.Format(". {0}", e.Message));
                throw new Exception(msgBuilder.ToString());
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets unique GUID identifying the guidance image.
        /// </summary>
        [DataMember]
        public Guid GuidanceImageGuid
        {
            get; private set;
        }

        /// <summary>
        /// Gets or sets path to the guidance image.
        /// </summary>
        [DataMember]
        public string FilePath
        {
            get; set;
        }
        #endregion

    }

    /// <summary>
    /// Implementation of IFiducialAcquisitionInfo interface used with plugins.
    /// </summary>
    public class AcquisitionInfo : IFiducialAcquisitionInfo
    {
        #region Constructors
        /// <summary>
        /// Initializes a new <code>AcquisitionInfo</code> instance.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="parameters"></param>
        /// <param name="stagePosition"></param>
        /// <param name="fov"></param>
        /// <param name="resolutionPixelWidth"></param>
        /// <param name="resolutionPixelHeight"></param>
        /// <param name="pixelSize"></param>
        public AcquisitionInfo(string filePath, object parameters, Position stagePosition, FovRectangle fov, int resolutionPixelWidth, int resolutionPixelHeight, SizeLength pixelSize)
        {
            // All values are stored as given; the instance does not change after construction.
            FOV = fov;
            PixelSize = pixelSize;
            StagePosition = stagePosition;
            FilePath = filePath;
            AcquisitionParameters = parameters;
            ResolutionPixelHeight = resolutionPixelHeight;
            ResolutionPixelWidth = resolutionPixelWidth;
        }
        #endregion

        #region Properties


        /// <summary>
        /// Gets staging position during the fiducial acquisition. 
        /// </summary>
        public Position StagePosition
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets FOV acquired during the fiducial acquisition.
        /// </summary>
        public FovRectangle FOV
        {
            get; private set;
        }

        /// <summary>
        /// Gets physical size of the pixel.
        /// </summary>
        /// <remarks>
        /// The physical size is the display length covered by one pixel.
        /// </remarks>
        public SizeLength PixelSize
        {
            get; private set;
        }

        /// <summary>
        /// Gets path of the raw image stored to the raw image container.
        /// </summary>
        public string FilePath
        {
            get; private set;
        }

        /// <summary>
        /// Gets pluigin specific parameters used to acquire a fiducial.
        /// </summary>
        public object AcquisitionParameters
        {
            get; private set;
        }

        /// <summary>
        /// Gets physical size of the pixels in vertical direction.
        /// </summary>
        public Length PixelSizeHeight
        {
            // Derived from PixelSize on every read, so it always matches PixelSize.
            get { return PixelSize.Height; }
        }

        /// <summary>
        /// Gets physical size of the pixels in horizontal direction.
        /// </summary>
        public Length PixelSizeWidth
        {
            get { return PixelSize.Width; }
        }

        /// <summary>
        /// Gets vertical resolution of the acquired image.
        /// </summary>
        public int ResolutionPixelHeight
        {
            get; private set;
        }

        /// <summary>
        /// Gets horizontal resolution of the acquired image.
        /// </summary>
        public int ResolutionPixelWidth
        {
            get; private set;
        }


        #endregion
    }
}
