/*
 * Defines a small plugin holder model for tests: a parameter type holding a dwell time, holder and
 * fiducial definitions that read it from XML, a provider that loads holders, and a writer of a
 * matching holder file with its image files. HolderFile.Write produces the XML that
 * TestHolderProvider passes to the TestHolderDefinition constructor, whose base class calls back
 * into ReadAcquisitionParameters and ReadFiducialDefinition. Each fiducial receives the holder's
 * parameters so it can fall back on them when it has none of its own.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.HolderManager;

namespace Maps.Plugins.Manager.Tests
{
    // The plugin's part: its acquisition parameters and holder and fiducial definitions.
    [DataContract]
    public class TestParameters
    {
        [DataMember]
        public double DwellTime { get; set; }

        public static TestParameters Read(XmlNode parametersNode)
        {
            // Reads the DwellTime child of the given node through DefinitionUtils.ReadDouble; in
            // the written file this gives 2 for the holder and 3 for Fiducial A.
            return new TestParameters { DwellTime = DefinitionUtils.ReadDouble(parametersNode.SelectSingleNode("DwellTime")) };
        }
    }

    /// <summary>
    /// IsReference makes the data-contract serializer keep the identity of holder objects, and the
    /// KnownType attributes list the concrete types it may meet behind base-class or generic
    /// members.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(TestFiducialDefinition))]
    [KnownType(typeof(TestParameters))]
    [KnownType(typeof(PluginReferenceImageDefinition))]
    [KnownType(typeof(PluginGuidanceImageDefinition))]
    public class TestHolderDefinition : PluginHolderDefinition<TestParameters>
    {
        public TestHolderDefinition(string definitionFilePath) : base(definitionFilePath)
        {
        }

        protected override TestParameters ReadAcquisitionParameters(XmlNode parametersNode)
        {
            return TestParameters.Read(parametersNode);
        }

        protected override PluginFiducialDefinition<TestParameters> ReadFiducialDefinition(XmlNode fiducialDefinitionNode, TestParameters masterFiducialParameters, string holderDefinitionFolderPath)
        {
            // Passes the holder-level parameters down, so that a fiducial without its own
            // parameter block can take them over.
            return new TestFiducialDefinition(fiducialDefinitionNode, masterFiducialParameters, holderDefinitionFolderPath);
        }
    }

    [DataContract(IsReference = true)]
    public class TestFiducialDefinition : PluginFiducialDefinition<TestParameters>
    {
        public TestFiducialDefinition(XmlNode definitionNode, TestParameters holderFiducialParameters, string holderDefinitionFolderPath)
            : base(definitionNode, holderFiducialParameters, holderDefinitionFolderPath)
        {
        }

        protected override TestParameters ReadAcquisitionParameters(XmlNode parametersNode, TestParameters masterParameters)
        {
            // A fiducial with no AcquisitionParameters node reuses the holder's instance itself,
            // not a copy; in the written file Fiducial B has none, so it shares the holder's
            // DwellTime of 2, while Fiducial A reads its own 3.
            return parametersNode == null ? masterParameters : TestParameters.Read(parametersNode);
        }
    }

    public class TestHolderProvider : PluginHolderProvider<TestHolderDefinition>
    {
        public TestHolderProvider(IPluginDescriptor descriptor, string holderDefinitionFolder)
        {
            pluginDescriptor = descriptor;
            holderDefinitionFolderPath = holderDefinitionFolder;
        }

        protected override IHolderDefinition LoadHolderDefinition(string holderDefinitionPath)
        {
            return new TestHolderDefinition(holderDefinitionPath);
        }
    }

    /// <summary>
    /// Writes a holder definition with two fiducials, and their image files, into a folder.
    /// </summary>
    public class HolderFile
    {
        public readonly Guid HolderGuid = Guid.NewGuid();
        public readonly Guid FiducialA = Guid.NewGuid();
        public readonly Guid FiducialB = Guid.NewGuid();
        public readonly Guid ReferenceImageA = Guid.NewGuid();
        public readonly string Folder;

        public HolderFile(string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            // Each image file holds a single distinct byte, so the files exist on disk and can be
            // told apart.
            File.WriteAllBytes(Path.Combine(folder, "refA.png"), new byte[] { 1 });
            File.WriteAllBytes(Path.Combine(folder, "guideA.png"), new byte[] { 2 });
            // Fiducial B's image stands in its fiducial's folder, where the reader falls back to.
            Directory.CreateDirectory(Path.Combine(folder, FiducialB.ToString()));
            File.WriteAllBytes(Path.Combine(folder, FiducialB.ToString(), "refB.png"), new byte[] { 3 });
        }

        /// <summary>
        /// The file is named after the holder GUID, so each HolderFile in a shared folder writes a
        /// file of its own.
        /// </summary>
        public string FilePath => Path.Combine(Folder, HolderGuid + ".xml");

        /// <summary>
        /// Each argument is spliced into the XML verbatim, so a test can vary the version,
        /// threshold or reference image path; the timestamp argument is a whole element, so a
        /// caller can replace the element itself rather than only its text.
        /// </summary>
        public string Write(string version = "1.2", string timeStamp = "<DefinitionTimeStamp>2026-12-01 10:30:00</DefinitionTimeStamp>",
            string threshold = "0.8", string referenceImageA = "refA.png")
        {
            // Fiducial A's images are named relative to the holder folder, while refB.png exists
            // only in Fiducial B's subfolder; the guidance image and Fiducial B's reference image
            // get a new GUID on every call.
            File.WriteAllText(FilePath, $@"<Holder>
  <Name>Test holder</Name>
  <Guid>{HolderGuid}</Guid>
  {timeStamp}
  <DefinitionVersion>{version}</DefinitionVersion>
  <HolderOffset><X>1 mm</X><Y>-2 mm</Y><Z>0.5 mm</Z><Rotation>90 deg</Rotation></HolderOffset>
  <AcquisitionParameters><DwellTime>2</DwellTime></AcquisitionParameters>
  <FiducialDefinitions>
    <Fiducial>
      <Name>Fiducial A</Name>
      <Guid>{FiducialA}</Guid>
      <PromptForUser>true</PromptForUser>
      <RequiredStageAngle>45 deg</RequiredStageAngle>
      <AcquisitionParameters><DwellTime>3</DwellTime></AcquisitionParameters>
      <ReferenceImage>
        <Guid>{ReferenceImageA}</Guid>
        <PixelSizeWidth>1.5 um</PixelSizeWidth>
        <FilePath>{referenceImageA}</FilePath>
        <Threshold>{threshold}</Threshold>
        <Rotation>10 deg</Rotation>
      </ReferenceImage>
      <GuidanceImage><Guid>{Guid.NewGuid()}</Guid><FilePath>guideA.png</FilePath></GuidanceImage>
    </Fiducial>
    <Fiducial>
      <Name>Fiducial B</Name>
      <Guid>{FiducialB}</Guid>
      <ReferenceImage>
        <Guid>{Guid.NewGuid()}</Guid>
        <PixelSizeWidth>20 nm</PixelSizeWidth>
        <FilePath>refB.png</FilePath>
      </ReferenceImage>
    </Fiducial>
  </FiducialDefinitions>
</Holder>");
            return FilePath;
        }
    }
}
