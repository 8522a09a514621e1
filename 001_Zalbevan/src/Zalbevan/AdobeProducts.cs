/*
 * Builds an in-memory list of installed Adobe products from two local sources and answers lookups
 * by SAP code. Read first loads rows from two tables of an SQLite database through
 * SqliteFileReader events. It joins those rows on a key of SAP code, version and processor family,
 * and derives each install directory. It then scans PCF XML files and enriches products that are
 * already loaded, matched by their AMT config app ID. That order matters, because the XML step
 * only updates products the database step produced, and lookups filter this shared list, newest
 * version first.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using Zalnenor.SqliteParser;

    /// <summary>
    /// Adobe product description.
    /// </summary>
    public class AdobeProduct
    {
        /// <summary>
        /// Together with ProductVersion and ProcessorFamily, this forms the identity a product is
        /// joined on across the two database tables.
        /// </summary>
        public string SapCode { get; }
        public string ProductVersion { get; }
        public string ProcessorFamily { get; }
        public string BaseVersion { get; internal set; }
        public string Language { get; internal set; }
        public string BuildVersion { get; internal set; }
        public string AmtConfigAppId { get; internal set; }
        public string BridgeTalkCode { get; internal set; }
        /// <summary>
        /// InstallDir and AppLaunch hold raw database values that are used to derive
        /// InstallationDirectory during ReadDatabase.
        /// </summary>
        internal string InstallDir { get; set; }
        internal string AppLaunch { get; set; }
        public string InstallationDirectory { get; internal set; }
        /// <summary>
        /// Set first from the database Name entry, then overwritten from the PCF XML when a
        /// matching BridgeTalk entry is found.
        /// </summary>
        public string DisplayName { get; internal set; }
        public string ProcessName { get; internal set; }
        public string BundleName { get; internal set; }

        public AdobeProduct(string sapCode, string productVersion, string processorFamily)
        {
            this.SapCode = sapCode;
            this.ProductVersion = productVersion;
            this.ProcessorFamily = processorFamily;
        }
    }

    /// <summary>
    /// Managed class containing a list of all Adobe products installed on the current system.
    /// </summary>
    public class AdobeProducts
    {
        /// <summary>
        /// Returns AdobeApp list.
        /// </summary>
        public AdobeProduct[] GetProducts()
            => this._products.ToArray();
        
        //#######################################################################

        /// <summary>
        /// Returns AdobeApp array by required SAP code.
        /// </summary>
        /// <param name="sapCode">SAP code of the required Adobe application</param>
        public AdobeProduct[] GetProducts(string sapCode) 
            => this.GetOrderedProducts(sapCode).ToArray();

        //#######################################################################

        /// <summary>
        /// Returns AdobeApp object by required SAP code.
        /// </summary>
        /// <param name="sapCode">SAP code of the required Adobe application</param>
        public AdobeProduct GetProduct(string sapCode)
            => this.GetOrderedProducts(sapCode).FirstOrDefault();

        //#######################################################################
        
        /// <summary>
        /// Reads a list of installed Adobe applications.
        /// </summary>
        /// <returns>Number of detected installed Adobe applications</returns>
        public int Read()
        {
            // Clearing first makes Read repeatable; if the database step fails, the list stays
            // empty and the PCF step then finds no product to update.
            this._products.Clear();
            try
            {
                this.ReadDatabase();
                // Must follow ReadDatabase, because the XML files only enrich products already in
                // the list, matched by AmtConfigAppId.
                this.ReadPcfFiles();
                Tracer.Trace(string.Format("{0} Adobe products installed:", this._products.Count));
                foreach (var product in this._products)
                {
                    Tracer.Trace(product.SapCode + "|" + product.ProductVersion + "|" + product.DisplayName + "|" + product.DisplayName + "|" + product.ProcessName + "|" + product.BundleName + "|" + product.InstallationDirectory);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, and the number of products loaded so far
                // is still returned.
                Tracer.Warning("Failed to read product list", ex);
            }

            return this._products.Count;
        }

        //#######################################################################
        
        private IEnumerable<AdobeProduct> GetOrderedProducts(string sapCode) => 
            this._products.Where(a => a.SapCode.EqualsNoCase(sapCode)).OrderByDescending(p => this.PadVersionString(p.ProductVersion));
        
        //#######################################################################
        
        private string PadVersionString(string version)
        {
            // Left-pads each dot-separated part to six digits and fills up to four parts, so plain
            // string order follows numeric order; for example "12.1" becomes
            // "000012.000001.000000.000000." and sorts above "9.5.3", which becomes
            // "000009.000005.000003.000000.".
            var parts = version.SplitCsv('.');
            var padded = "";
            foreach (var part in parts)
            {
                padded += part.PadLeft(6, '0') + ".";
            }

            for (var i = parts.Length; i < 4; ++i)
            {
                padded += "000000.";
            }

            return padded;
        }
        
        //#######################################################################
        
        private void ReadDatabase()
        {
            try
            {
                var database = this.GetDatabasePath();
                Tracer.Trace("Database file path: '" + database + "'");

                // First table
                var products = new Dictionary<string, AdobeProduct>();
                // First pass: each row of product_installation_info with a non-empty SAP code,
                // version and processor family becomes a product keyed by BuildProductKey; a
                // repeated key replaces the earlier entry.
                using (var reader = new SqliteFileReader(database))
                {
                    reader.TableRecordRead += (s, e) =>
                    {
                        var hash = AdobeProducts.BuildProductKey(e.Fields);
                        if (hash != null)
                        {
                            var (sapCode, productVersion, processorFamily) = ParseProductFields(e.Fields);
                            products[hash] = new AdobeProduct(sapCode, productVersion, processorFamily);
                        }
                    };

                    // Read "product_installation_info" table
                    reader.ReadTable("product_installation_info");
                }

                // Second table
                using (var reader = new SqliteFileReader(database))
                {
                    // Second pass, on a fresh reader: each meta-info row repeats the same three
                    // key columns followed by a name/value pair, and rows whose key matches no
                    // first-pass product are ignored.
                    reader.TableRecordRead += (s, e) =>
                    {
                        var hash = AdobeProducts.BuildProductKey(e.Fields);
                        var product = hash != null && products.ContainsKey(hash) ? products[hash] : null;
                        if (product != null)
                        {
                            // Columns 3 and 4 hold the property name and its value; a non-string
                            // value becomes null, and names not handled by the switch are dropped.
                            var key = e.Fields[3].Value as string;
                            var value = e.Fields[4].Value as string;
                            switch (key)
                            {
                                case "Name":
                                    product.DisplayName = value;
                                    break;
                                case "InstallLang":
                                    product.Language = value;
                                    break;
                                case "BaseVersion":
                                    product.BaseVersion = value;
                                    break;
                                case "BuildVersion":
                                    product.BuildVersion = value;
                                    break;
                                case "InstallDir":
                                    product.InstallDir = value;
                                    break;
                                case "AppLaunch":
                                    product.AppLaunch = value;
                                    break;
                                case "AMTConfig.appID":
                                    product.AmtConfigAppId = value;
                                    break;
                            }
                        }
                    };

                    // Read "product_installation_meta_info" table
                    reader.ReadTable("product_installation_meta_info");
                }

                // Substitutes InstallDir for the [INSTALLDIR] placeholder in AppLaunch, or falls
                // back to InstallDir when AppLaunch is missing; for example AppLaunch
                // "[INSTALLDIR]\App.exe" with InstallDir "C:\A" gives "C:\A\App.exe", which on
                // Windows becomes "C:\A" if that file exists.
                foreach (var product in products)
                {
                    // Resolve launch path
                    var executable = product.Value.AppLaunch?.ReplaceNoCase("[INSTALLDIR]", product.Value.InstallDir)
                                        ?? product.Value.InstallDir;

                    // macOS: Strip path inside the application bundle
                    var index = executable?.IndexOf(".app/Contents/MacOS") ?? -1;
                    // An index of 0 is handled like not found, so a path that starts with the
                    // bundle marker is kept whole.
                    if (index > 0)
                    {
                        // Adding 4 keeps the ".app" suffix: the substring ends just after ".app",
                        // so "/X/Foo.app/Contents/MacOS/Foo" becomes "/X/Foo.app".
                        executable = executable.Substring(0, index + 4);
                    }

                    // Strip Support Files
                    var supportFilesIndex = executable?.IndexOf("\\Support Files") ?? -1;
                    // Cuts the path from the first "\Support Files" onward, keeping only the
                    // folder above it.
                    if (supportFilesIndex > 0)
                    {
                        executable = executable.Substring(0, supportFilesIndex);
                    }

                    // Windows: Use directory of the executable file
                    if (!string.IsNullOrEmpty(executable) && Helpers.IsWindows() && File.Exists(executable))
                    {
                        // Only an existing file is reduced to its folder; a path that names a
                        // directory fails File.Exists and is kept as it is.
                        executable = Path.GetDirectoryName(executable);
                    }

                    product.Value.InstallationDirectory = executable;
                }

                // The list is replaced only after both passes finish; an exception in either pass
                // leaves it with its previous contents.
                this._products.Clear();
                this._products.AddRange(products.Values);
            }
            catch (DirectoryNotFoundException ex)
            {
                // A missing database folder only produces a warning, while other failures are
                // logged as errors; in both cases Read goes on to the PCF step.
                Tracer.Warning("Cannot find SQLite database: " + ex.Message);
            }
            catch (Exception ex)
            {
                Tracer.Error("Cannot read SQLite database", ex);
            }
        }

        //#######################################################################

        internal static string BuildProductKey(Field[] fields)
        {
            var (sapCode, productVersion, processorFamily) = ParseProductFields(fields);
            // Returns "sap|version|family", for example "ABC|1.0|64", or null when
            // ParseProductFields rejects the row, which both passes use to skip it.
            return sapCode != null ? sapCode + "|" + productVersion + "|" + processorFamily : null;
        }

        //#######################################################################

        internal static (string sapCode, string productVersion, string processorFamily) ParseProductFields(Field[] fields)
        {
            // Reads the first three columns; if any of them is empty or not a string, the whole
            // row is rejected with three nulls.
            var sapCode = fields[0].Value as string;
            var productVersion = fields[1].Value as string;
            var processorFamily = fields[2].Value as string;
            if (String.IsNullOrEmpty(sapCode) || String.IsNullOrEmpty(productVersion) || String.IsNullOrEmpty(processorFamily))
            {
                return (null, null, null);
            }
            return (sapCode, productVersion, processorFamily);
        }
        
        /// <summary>
        /// On macOS this resolves to /Library/Application Support/Adobe/caps/hdpim.db, and
        /// elsewhere to Adobe\caps\hdpim.db under Common Files in the 32-bit Program Files folder.
        /// </summary>
        private string GetDatabasePath()
            => Path.Combine(
                Helpers.IsMacintosh() ? Path.Combine("/Library", "Application Support") : Path.Combine(Win32Helpers.GetProgramFiles32(), "Common Files"), 
                "Adobe", "caps", "hdpim.db");
        
        //#######################################################################
        
        private void ReadPcfFiles()
        {
            try
            {
                // Each XML file is read on its own, and ReadXmlFile catches its own errors, so one
                // bad file does not stop the others.
                var dirInfo = new DirectoryInfo(this.GetPcfDirectory());
                foreach (var fileInfo in dirInfo.EnumerateFiles("*.xml"))
                {
                    this.ReadXmlFile(fileInfo.FullName);
                }
            }
            catch (DirectoryNotFoundException ex)
            {
                Tracer.Warning("Cannot read PCF: " + ex.Message);
            }
            catch (Exception ex)
            {
                Tracer.Error("Cannot read PCF", ex);
            }
        }
        
        //#######################################################################
        
        private void ReadXmlFile(string filePath)
        {
            // Matches on AmtConfigAppId, which is set from the AMTConfig.appID meta entry; if
            // several products share it, the first one wins.
            AdobeProduct FindProduct(string amtConfigAppId) => this._products.FirstOrDefault(a => a.AmtConfigAppId.EqualsNoCase(amtConfigAppId));
            
            try
            {
                XmlNode bridgeTalkNode;
                var doc = new XmlDocument();

                string GetPayload(string keyName) => doc.SelectSingleNode("/Configuration/Payload/Data[(@key='" + keyName + "')]")?.InnerText;
                // GetBridge reads bridgeTalkNode, which is only assigned further down, so it may
                // only be called after that assignment.
                string GetBridge(string keyName) => bridgeTalkNode.SelectSingleNode("Data[(@key='" + keyName + "')]")?.InnerText;

                doc.Load(filePath);
                var payloadNode = doc.SelectSingleNode("/Configuration/Payload");
                // The Payload element's adobeCode attribute identifies the product; a missing
                // element or attribute gives null and leads to the warning below.
                var adobeCode = payloadNode?.Attributes["adobeCode"]?.Value;
                var product = FindProduct(adobeCode);

                if (product == null)
                {
                    Tracer.Warning("Cannot find product '" + adobeCode + "'");
                    return;
                }

                product.BridgeTalkCode = GetPayload("BridgeTalkCode");

                // The BridgeTalkCode value selects the Other element that holds the display name,
                // executable base name and bundle identifier; when no element matches, these three
                // properties are left unchanged.
                bridgeTalkNode = doc.SelectSingleNode("/Configuration/Other[(@adobeCode='" + product.BridgeTalkCode + "')]");
                if (bridgeTalkNode != null)
                {
                    // GetBridge returns null for a missing Data key, and that null overwrites any
                    // value set earlier.
                    product.DisplayName = GetBridge("DisplayName");
                    product.ProcessName = GetBridge("ExecutableBasename");
                    product.BundleName = GetBridge("BundleIdentifier");
                }
            }
            catch (Exception ex)
            {
                Tracer.Error("Cannot read XML", ex);
            }
        }
        
        //#######################################################################
        
        private string GetPcfDirectory()
            => Path.Combine(
                Helpers.IsMacintosh() ? Path.Combine("/Library", "Application Support") : Path.Combine(Win32Helpers.GetProgramFiles32(), "Common Files"),
                "Adobe", "PCF");
        
        //#######################################################################

        private List<AdobeProduct> _products = new List<AdobeProduct>();
    }
}
