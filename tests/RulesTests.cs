/*
 * Checks fixed expectations for the export helpers: IFC GUID encoding, file-name cleanup, dash
 * counting, reading an assembly's orientation from a model part, and saving and reloading an
 * orientation project. Tests that need the model run inside a ModelFolder using block. The
 * orientation test expects the same 22-character IFC GUID for the main part as the encoding test.
 */
using System;
using System.IO;
using FabStationExport;
using GALNEREL;
using Orientation;
using Xunit;

namespace FabStation.Tests
{
    public class RulesTests
    {
        [Fact]
        public void IfcGuid_IsTheStandard22CharacterForm()
        {
            Assert.Equal("0$9GJWJuaHqveC0mNeB3C1", IFCGuidConverter.ConvertToIfcGuid(new Guid(ModelFolder.MainPart)).value);
            // An all-ones GUID gives the largest code. The first character holds only the top 2 of
            // the 128 bits, so it reaches '3'. Each of the other 21 characters holds 6 bits, all
            // set, so each is '$'.
            Assert.Equal("3$$$$$$$$$$$$$$$$$$$$$", IFCGuidConverter.ConvertToIfcGuid(new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff")).value);
        }

        [Fact]
        public void GetValidFileName_DropsCharactersThatFileNamesCannotHold()
        {
            using (var model = new ModelFolder())
                Assert.Equal("Job5", model.CreateExportService("").GetValidFileName("Job/5\0"));
        }

        [Fact]
        public void GetCountOfDashes_CountsEveryDash()
        {
            using (new ModelFolder())
                Assert.Equal(3, new ApplicationLogic().GetCountOfDashes("B1 - 2-3-"));
        }

        [Fact]
        public void GetAssemblyOrientation_GivesUnitAxesAndTheGuidsOfThePart()
        {
            using (var model = new ModelFolder())
            {
                var part = new Tekla.Structures.Model.Model().SelectModelObject(new Tekla.Structures.Identifier(new Guid(ModelFolder.MainPart)));
                var orientation = model.CreateExportService("").GetAssemblyOrientation((Tekla.Structures.Model.Part)part);
                Assert.Equal(new Guid(ModelFolder.Assembly), orientation.AssemblyGuid);
                Assert.Equal("0$9GJWJuaHqveC0mNeB3C1", orientation.MainIFCGuid);
                Assert.Equal(new[] { 1000.0, 2000, 0 }, new[] { orientation.OriginPoint.X, orientation.OriginPoint.Y, orientation.OriginPoint.Z });
                // The axes are a quarter turn about Z: X lies along global Y and Y along negative
                // global X, so X cross Y gives (0, 0, 1).
                Assert.Equal(new[] { 0.0, 1, 0 }, new[] { orientation.XVector.X, orientation.XVector.Y, orientation.XVector.Z });
                Assert.Equal(new[] { -1.0, 0, 0 }, new[] { orientation.YVector.X, orientation.YVector.Y, orientation.YVector.Z });
                Assert.Equal(new[] { 0.0, 0, 1 }, new[] { orientation.ZVector.X, orientation.ZVector.Y, orientation.ZVector.Z });
            }
        }

        [Fact]
        public void DataSerializer_SavesAndLoadsAnOrientationProject()
        {
            var path = Path.GetTempFileName();
            var project = new AssemblyOrientationProject();
            project.AssemblyOrientations.Add(new AssemblyOrientation(Guid.NewGuid(), Guid.NewGuid(), new Point(1, 2, 3), new Vector(0, 1, 0), new Vector(-1, 0, 0), new Vector(0, 0, 1)));
            Assert.True(DataSerializer.Save(path, project));
            Assert.True(DataSerializer.Load(path, out AssemblyOrientationProject loaded));
            var original = project.AssemblyOrientations[0];
            var copy = loaded.AssemblyOrientations[0];
            Assert.Equal(original.MainIFCGuid, copy.MainIFCGuid);
            Assert.Equal(original.AssemblyGuid, copy.AssemblyGuid);
            Assert.Equal(3, copy.OriginPoint.Z);
            Assert.Equal(-1, copy.YVector.X);
            // A missing file is reported through a false return value, and no exception reaches
            // the test.
            Assert.False(DataSerializer.Load(path + ".missing", out loaded));
            File.Delete(path);
        }
    }
}
