/*
 * Checks how TestHolderProvider combines a master holder definition with a copy kept in a project
 * folder. Each test writes the holder into a "master" folder under its own temporary root, and the
 * provider is built over that folder with a fresh plugin GUID. The first GetHolderDefinition call
 * is expected to copy the definition, XML and images into the project. Later calls read that copy
 * back. A newer master version replaces the copy, and the copy is still served once the master
 * file is gone.
 */
using System;
using System.IO;
using MapsHost;
using Xunit;

namespace Maps.Plugins.Manager.Tests
{
    public class HolderProviderTests : IDisposable
    {
        private readonly string root = Directory.CreateTempSubdirectory().FullName;
        private readonly string project;
        private readonly string storedFile;
        private readonly HolderFile holder;
        private readonly HolderInfo holderInfo;
        private readonly TestHolderProvider provider;

        public HolderProviderTests()
        {
            holder = new HolderFile(Path.Combine(root, "master"));
            holder.Write();
            holderInfo = new HolderInfo(holder.HolderGuid);
            project = Path.Combine(root, "project");
            // The stored copy is expected at the project's "<holder GUID>.dat". One test opens
            // this file to read the definition through the stream overload.
            storedFile = Path.Combine(project, holder.HolderGuid + ".dat");
            provider = new TestHolderProvider(new PluginDescriptor(Guid.NewGuid()), holder.Folder);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private TestHolderDefinition GetDefinition()
        {
            // A null result passes this cast and fails only at the first member access.
            return (TestHolderDefinition)provider.GetHolderDefinition(holderInfo, project);
        }

        [Fact]
        public void MasterIsSavedIntoTheProjectThenReadBack()
        {
            var master = GetDefinition();

            // The first call builds from the master and still points at the master XML, yet it
            // must already have filled the project. Images are renamed to ReferenceImage.png and
            // GuidanceImage.png inside per-fiducial GUID folders.
            Assert.Equal(holder.FilePath, master.OriginalDefinitionXmlFilePath);
            Assert.True(File.Exists(storedFile));
            Assert.True(File.Exists(Path.Combine(project, holder.HolderGuid + ".xml")));
            Assert.True(File.Exists(Path.Combine(project, holder.FiducialA.ToString(), "ReferenceImage.png")));
            Assert.True(File.Exists(Path.Combine(project, holder.FiducialA.ToString(), "GuidanceImage.png")));
            Assert.True(File.Exists(Path.Combine(project, holder.FiducialB.ToString(), "ReferenceImage.png")));

            // This call must come from the stored copy: a new object equal to the master in name,
            // version, offset, fiducial keys and plugin parameters.
            var stored = GetDefinition();

            Assert.NotSame(master, stored);
            Assert.Equal((master.Name, master.DefinitionVersion, master.HolderOffset), (stored.Name, stored.DefinitionVersion, stored.HolderOffset));
            Assert.Equal(master.FiducialDefinitions.Keys, stored.FiducialDefinitions.Keys);
            var fiducial = (TestFiducialDefinition)stored.FiducialDefinitions[holder.FiducialA];
            Assert.Equal(3, ((TestParameters)fiducial.FiducialParameters).DwellTime);
            Assert.Equal(0.8, ((PluginReferenceImageDefinition)fiducial.ReferenceImage).MatchingThreshold);
            // Image paths of the stored copy must point into the project, not at the master
            // folder.
            Assert.Equal(Path.Combine(project, holder.FiducialA.ToString(), "ReferenceImage.png"), fiducial.ReferenceImage.FilePath);
            Assert.Equal(Path.Combine(project, holder.FiducialA.ToString(), "GuidanceImage.png"), fiducial.GuidanceImage.FilePath);
        }

        [Fact]
        public void NewerMasterReplacesTheStoredCopyWhichStaysWithoutMaster()
        {
            // This creates the stored copy at the default version 1.2, and only then is the master
            // rewritten as 2.0.
            GetDefinition();
            holder.Write(version: "2.0");

            // The newer master must win and be written back to the .dat file, which the stream
            // overload then reads as 2.0.
            Assert.Equal(new Version(2, 0), GetDefinition().DefinitionVersion);
            using (var stream = File.OpenRead(storedFile))
            {
                Assert.Equal(new Version(2, 0), provider.GetHolderDefinition(holderInfo, stream).DefinitionVersion);
            }
            // An empty stream is expected to give null rather than throw.
            Assert.Null(provider.GetHolderDefinition(holderInfo, new MemoryStream()));

            // With the master file deleted, the stored copy must be used on its own, and its
            // images must still resolve inside the project.
            File.Delete(holder.FilePath);
            var stored = GetDefinition();

            Assert.Equal(new Version(2, 0), stored.DefinitionVersion);
            Assert.All(stored.FiducialDefinitions.Values, fiducial => Assert.StartsWith(project, fiducial.ReferenceImage.FilePath));
        }
    }
}
