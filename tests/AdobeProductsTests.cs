namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Xunit;

    /// <summary>
    /// The installed Adobe products, read from the installer's SQLite database and the PCF files beside it.
    /// </summary>
    public class AdobeProductsTests : IDisposable
    {
        private readonly String _programFiles = Path.Combine(Path.GetTempPath(), "programfiles-" + Guid.NewGuid().ToString("N"));
        private readonly String _previous = Environment.GetEnvironmentVariable("ProgramFiles(x86)");

        public AdobeProductsTests() => Environment.SetEnvironmentVariable("ProgramFiles(x86)", this._programFiles);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", this._previous);
            if (Directory.Exists(this._programFiles))
            {
                Directory.Delete(this._programFiles, true);
            }
        }

        private String AdobeDirectory => Path.Combine(this._programFiles, "Common Files", "Adobe");

        private void WriteDatabase()
        {
            using (var database = new SqliteTestDatabase(Path.Combine(this.AdobeDirectory, "caps", "hdpim.db")))
            {
                database.Execute("CREATE TABLE product_installation_info (sapCode, productVersion, processorFamily, status)");
                database.Execute("CREATE TABLE product_installation_meta_info (sapCode, productVersion, processorFamily, name, value)");
                foreach (var product in new[] { new[] { "PHSP", "9.1", "64-bit" }, new[] { "PHSP", "10.0", "64-bit" }, new[] { "ILST", "27.0", "64-bit" }, new[] { "KBRG", "13.0", "" } })
                {
                    database.Execute("INSERT INTO product_installation_info VALUES (?, ?, ?, ?)", product[0], product[1], product[2], 1L);
                }

                foreach (var meta in new[]
                {
                    new[] { "PHSP", "10.0", "64-bit", "Name", "Photoshop" },
                    new[] { "PHSP", "10.0", "64-bit", "InstallLang", "de_DE" },
                    new[] { "PHSP", "10.0", "64-bit", "InstallDir", @"C:\Adobe\Photoshop" },
                    new[] { "PHSP", "10.0", "64-bit", "AppLaunch", @"[INSTALLDIR]\Photoshop.exe" },
                    new[] { "PHSP", "10.0", "64-bit", "AMTConfig.appID", "Photoshop-App" },
                    new[] { "ILST", "27.0", "64-bit", "Name", "Illustrator" },
                    new[] { "ILST", "27.0", "64-bit", "InstallDir", @"C:\Adobe\Illustrator\Support Files" },
                    new[] { "ILST", "27.0", "64-bit", "BaseVersion", "27.0.0" },
                    new[] { "KBRG", "13.0", "", "Name", "Bridge" },
                })
                {
                    database.Execute("INSERT INTO product_installation_meta_info VALUES (?, ?, ?, ?, ?)", meta.Cast<Object>().ToArray());
                }
            }
        }

        private void WritePcfFile(String name, String adobeCode)
        {
            var directory = Path.Combine(this.AdobeDirectory, "PCF");
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, name), 
                "<Configuration><Payload adobeCode='" + adobeCode + "'><Data key='BridgeTalkCode'>photoshop</Data></Payload>" +
                "<Other adobeCode='photoshop'><Data key='DisplayName'>Adobe Photoshop</Data><Data key='ExecutableBasename'>Photoshop</Data>" +
                "<Data key='BundleIdentifier'>com.adobe.Photoshop</Data></Other></Configuration>");
        }

        [Fact]
        public void ReadListsTheInstalledProductsWithTheirPcfNames()
        {
            this.WriteDatabase();
            this.WritePcfFile("photoshop.xml", "Photoshop-App");
            this.WritePcfFile("unknown.xml", "Other-App");

            var products = new AdobeProducts();

            // The Bridge row lacks its processor family, so it is skipped.
            Assert.Equal(3, products.Read());
            Assert.Equal(new[] { "10.0", "9.1" }, products.GetProducts("phsp").Select(p => p.ProductVersion));
            var photoshop = products.GetProduct("PHSP");
            Assert.Equal("Adobe Photoshop", photoshop.DisplayName);
            Assert.Equal("Photoshop", photoshop.ProcessName);
            Assert.Equal("com.adobe.Photoshop", photoshop.BundleName);
            Assert.Equal("photoshop", photoshop.BridgeTalkCode);
            Assert.Equal("de_DE", photoshop.Language);
            Assert.Equal(@"C:\Adobe\Photoshop\Photoshop.exe", photoshop.InstallationDirectory);
            var illustrator = products.GetProduct("ILST");
            Assert.Equal("Illustrator", illustrator.DisplayName);
            Assert.Equal("27.0.0", illustrator.BaseVersion);
            Assert.Equal(@"C:\Adobe\Illustrator", illustrator.InstallationDirectory);
            Assert.Null(products.GetProduct("KBRG"));
        }

        [Fact]
        public void ReadFindsNothingWithoutTheDatabase()
        {
            this.WritePcfFile("photoshop.xml", "Photoshop-App");

            var products = new AdobeProducts();

            Assert.Equal(0, products.Read());
            Assert.Empty(products.GetProducts());
        }
    }
}
