/*
 * Checks that a holder definition written to a temporary folder is read into a
 * TestHolderDefinition with its name, GUID, version, timestamp, offset and two fiducials, and that
 * broken input fails with nested error messages. HolderFile writes the definition, and its return
 * value is what the definition's constructor reads. Each test varies one input by passing a single
 * named argument to Write. Each test gets a fresh folder from the field initializer, and Dispose
 * deletes that folder when the test ends.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Maps.Plugins.Manager.Tests
{
    public class HolderDefinitionTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so no two tests share a holder folder or its
        /// files.
        /// </summary>
        private readonly HolderFile holder = new HolderFile(Directory.CreateTempSubdirectory().FullName);

        public void Dispose()
        {
            // The delete is recursive because the written holder includes a subfolder named after
            // fiducial B's GUID, and a non-recursive delete would throw on it.
            Directory.Delete(holder.Folder, true);
        }

        [Fact]
        public void ReadsHolderAndFiducialsFromXml()
        {
            var definition = new TestHolderDefinition(holder.Write());

            Assert.Equal("Test holder", definition.Name);
            Assert.Equal(holder.HolderGuid, definition.HolderGuid);
            Assert.Equal(new Version(1, 2), definition.DefinitionVersion);
            Assert.Equal(new DateTime(2026, 12, 1, 10, 30, 0), definition.DefinitionTimeStamp);
            Assert.Equal(holder.FilePath, definition.OriginalDefinitionXmlFilePath);
            // The offset is expected in base units (meters and radians), and 12 decimal places
            // absorb rounding from unit scaling.
            Assert.Equal(1e-3, definition.HolderOffset.X.Meters, 12);
            Assert.Equal(-2e-3, definition.HolderOffset.Y.Meters, 12);
            Assert.Equal(0.5e-3, definition.HolderOffset.Z.Meters, 12);
            Assert.Equal(Math.PI / 2, definition.HolderOffset.Rotation.Radians, 12);
            // ToArray keeps the dictionary's enumeration order, so the fiducials must come out
            // keyed by GUID with A before B.
            Assert.Equal(new[] { holder.FiducialA, holder.FiducialB }, definition.FiducialDefinitions.Keys.ToArray());

            // These casts also check the concrete types: the definition must build
            // TestFiducialDefinition and PluginReferenceImageDefinition instances, or the test
            // fails with InvalidCastException.
            var a = (TestFiducialDefinition)definition.FiducialDefinitions[holder.FiducialA];
            var referenceA = (PluginReferenceImageDefinition)a.ReferenceImage;
            Assert.Equal("Fiducial A", a.Name);
            Assert.True(a.PromptForUser);
            Assert.Equal(Math.PI / 4, a.RequiredStageAngle.Value.Radians, 12);
            Assert.Equal(3, ((TestParameters)a.FiducialParameters).DwellTime);
            Assert.Equal(holder.ReferenceImageA, referenceA.ReferenceImageGuid);
            Assert.Equal(Path.Combine(holder.Folder, "refA.png"), referenceA.FilePath);
            // Precision 15 is needed for pixel sizes this small. At 12 places, 20e-9 and
            // 20.0004e-9 both round to 0.000000020000 and would compare equal.
            Assert.Equal(1.5e-6, referenceA.PixelSizeWidth.Meters, 15);
            Assert.Equal(0.8, referenceA.MatchingThreshold);
            Assert.Equal(Math.PI / 18, referenceA.Rotation.Radians, 12);
            // Fiducial A's image names resolve directly against the holder folder, while B's
            // reference image resolves inside a subfolder named after B's GUID, so both lookup
            // places are covered.
            Assert.Equal(Path.Combine(holder.Folder, "guideA.png"), a.GuidanceImage.FilePath);

            var b = (TestFiducialDefinition)definition.FiducialDefinitions[holder.FiducialB];
            var referenceB = (PluginReferenceImageDefinition)b.ReferenceImage;
            // Fiducial B covers the optional cases: no prompt, no required stage angle, no
            // matching threshold, a rotation of 0 and no guidance image.
            Assert.False(b.PromptForUser);
            Assert.Null(b.RequiredStageAngle);
            Assert.Equal(2, ((TestParameters)b.FiducialParameters).DwellTime);
            Assert.Equal(Path.Combine(holder.Folder, holder.FiducialB.ToString(), "refB.png"), referenceB.FilePath);
            Assert.Equal(20e-9, referenceB.PixelSizeWidth.Meters, 15);
            Assert.Null(referenceB.MatchingThreshold);
            Assert.Equal(0, referenceB.Rotation.Radians);
            Assert.Null(b.GuidanceImage);
        }

        [Fact]
        public void ReportsDefinitionErrors()
        {
            // Errors are expected to nest. The outer message carries the holder GUID and a CRLF,
            // then the fiducial and reference image prefixes follow, and the innermost message
            // comes last.
            string holderError = $"Cannot read definition of holder [{holder.HolderGuid}]. Error:\r\n";
            string referenceImageError = holderError + $"Cannot read definition of fiducial 'Fiducial A' [{holder.FiducialA}]. "
                + $"Cannot read definition of reference image [{holder.ReferenceImageA}]. ";

            // An empty timestamp must be reported as not defined, not as an invalid value.
            var noTimeStamp = Assert.Throws<Exception>(() => new TestHolderDefinition(holder.Write(timeStamp: "")));
            Assert.Equal(holderError + "Timestamp not defined.", noTimeStamp.Message);

            // 1.5 parses as a double, so this must fail on the 0.0 to 1.0 range check.
            var badThreshold = Assert.Throws<Exception>(() => new TestHolderDefinition(holder.Write(threshold: "1.5")));
            Assert.Equal(referenceImageError + "Invalid treshold definition. It must be a double value between 0.0 and 1.0.", badThreshold.Message);

            // A reference image that points at a missing file must fail while the definition is
            // read.
            var noImage = Assert.Throws<Exception>(() => new TestHolderDefinition(holder.Write(referenceImageA: "missing.png")));
            Assert.Equal(referenceImageError + "The image file cannot be found.", noImage.Message);
        }
    }
}
