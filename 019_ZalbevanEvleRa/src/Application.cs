/*
 * Implements a console tool that generates plugin project skeletons from embedded templates, packs
 * a build output folder into a zip package, and installs or uninstalls packaged plugins. Execute
 * reads the command from the parsed command line and dispatches to one method per command, and
 * that method's integer result becomes the exit code. Install unpacks the package into a temporary
 * directory, validates its metadata, copies it into the plugin directory and then runs the
 * plugin's install hooks through PluginPackageInstaller. Uninstall validates the installed
 * metadata, runs the uninstall hook in a second copy of this tool through the hidden u2 command,
 * and deletes the directory only after that child exits with zero.
 */
namespace Zalbevan.EvleRa
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;

    using Zalbevan.PluginInstaller;

    /// <summary>
    /// Each command method returns 0 on success. Failures come from Error, MissingOption or
    /// InvalidOption, and their return values are passed straight back as the exit code.
    /// </summary>
    public class Application : ConsoleApplication
    {
        /// <summary>
        /// Exact file names that Pack deletes from the copied input before zipping. Each one is
        /// compared against FileInfo.Name through ContainsNoCase.
        /// </summary>
        private readonly List<String> ForbiddenBinaries = new List<String>
        {
            "PluginApi.dll",
            "YamlDotNet.dll",
            "SkiaSharp.dll",
            "Newtonsoft.Json.dll",
            "websocket-sharp.dll",
            "System.Buffers.dll",
            "System.Memory.dll",
            "System.Numerics.Vectors.dll",
            "System.Runtime.CompilerServices.Unsafe.dll",
        };

        /// <summary>
        /// Extensions are stored with the leading dot because FileInfo.Extension returns them that
        /// way: "foo.pdb" yields ".pdb" and matches, so Pack drops symbol and XML files.
        /// </summary>
        private readonly List<String> ForbiddenExtensions = new List<String>
        {
            ".pdb",
            ".xml",
        };

        public Application(String[] args): 
            base(args)
        {
        }

        /// <summary>
        /// Dispatches on the command word, and each command has a short and a long alias. A missing
        /// or unknown command prints help and returns its value directly, so the Succeeded/Failed
        /// line is skipped.
        /// </summary>
        protected override Int32 Execute()
        {
            if (!this.CommandLine.HasCommand)
            {
                return this.Help();
            }

            Int32 returnValue = 0;

            switch (this.CommandLine.Command)
            {
                case "g":
                case "generate":
                    returnValue = this.Generate();
                    break;

                case "i":
                case "install":
                    returnValue = this.Install();
                    break;

                case "u":
                case "uninstall":
                    returnValue = this.Uninstall();
                    break;

                case "p":
                case "pack":
                    returnValue = this.Pack();
                    break;

                // Used by Uninstall, which starts a second EvleRa process with this command so
                // the plugin's uninstall hook runs outside the process that deletes the plugin
                // directory.
                case "u2":
                    returnValue = this.CallUninstallMethod();
                    break;

                default:
                    return this.Help();
            }

            // Any non-zero result prints Failed, including -1 from Generate or Pack.
            Console.WriteLine(returnValue == 0 ? "Succeeded" : "Failed");

            return returnValue;
        }

        /// <summary>
        /// Prints the usage examples first, then whatever the base class prints. It returns the
        /// base result, so that result sets the exit code.
        /// </summary>
        protected override Int32 Help()
        {
            Console.WriteLine("Usage:\r\n\tEvleRa <command> [options]");
            Console.WriteLine("Example 1. Generate plugin skeleton:\r\n\t EvleRa g -name=StockMarketTracker");
            Console.WriteLine("Example 2. Install plugin:\r\n\t EvleRa i -path=c:\\Projects\\StockMarketTrackerPlugin\\StockMarketTrackerPlugin.lplug4");
            Console.WriteLine("Example 3. Uninstall plugin:\r\n\t EvleRa u -name=StockMarketTracker");

            return base.Help();
        }

        /// <summary>
        /// Writes a new plugin solution under the current directory by expanding embedded template
        /// resources. For the name StockMarketTracker, the project is StockMarketTrackerPlugin, the
        /// application class is StockMarketTrackerApplication, and the files go to
        /// ./StockMarketTrackerPlugin/src.
        /// </summary>
        private Int32 Generate()
        {
            var name = this.CommandLine.GetOptionValue("name");
            if (String.IsNullOrEmpty(name))
            {
                return this.MissingOption("name");
            }

            // Remove "Plugin" from end of the plugin name if it is present
            name = name.TrimEndNoCase("Plugin");
            // Validation runs after the suffix is trimmed, so the name it checks is the one every
            // derived name below is built from.
            if (!LibraryPackageMetadata.VerifyName(name))
            {
                return this.InvalidOption("name");
            }

            name = name.FirstCharToUpper();
            var pluginName = name + "Plugin";
            var applicationName = name + "Application";
            var company = "ZalbeVan Oy";
            var copyright = "Copyright © " + DateTime.Now.ToString("yyyy") + " " + company + ". All rights reserved.";
            // The path of the API assembly that the generated project references is fixed per
            // platform: under Program Files (x86) on Windows, and inside an application bundle
            // otherwise.
            var pluginApiDllPath = Helpers.IsWindows() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Zalbevan", "Ralvivio", "PluginApi.dll") : @"/Applications/Zalbevan.app/Contents/MonoBundle/PluginApi.dll";
            // This is where the generated project expects the installed plugin to live: a Plugins
            // subfolder of the data directory from Helpers, named after the trimmed name.
            var pluginDirectoryPath = Path.Combine(Helpers.GetZalbevanDataDirectory(), "Plugins", name);
            // Fresh GUIDs on each run give the project and the solution unique identifiers,
            // formatted as uppercase hyphenated strings.
            var projectGuid = Guid.NewGuid().ToString("D").ToUpperInvariant();
            var solutionGuid = Guid.NewGuid().ToString("D").ToUpperInvariant();
            var solutionDirectoryPath = Path.Combine(Environment.CurrentDirectory, pluginName);

            // Local function that reads a text template, substitutes every placeholder and writes
            // the result below solutionDirectoryPath. Local functions capture variables rather
            // than their values, so it sees solutionDirectoryPath after that variable is
            // reassigned to the src subfolder below.
            Boolean ExtractFile(String resourceFileName, String relativeFilePath)
            {
                try
                {
                    // Template paths are written with backslashes. Swapping in the platform
                    // separator makes them valid on macOS and Linux too.
                    relativeFilePath = relativeFilePath.Replace('\\', Path.DirectorySeparatorChar);

                    // Resource names follow the namespace-dot-file pattern, for example
                    // "Zalbevan.EvleRa.Template.Plugin.cs".
                    var content = EmbeddedResources.ReadTextFile($"{nameof(Zalbevan)}.{nameof(EvleRa)}.Template.{resourceFileName}");

                    // Replace template variables
                    content = content.Replace("%%Name%%", name);
                    // The order of replacements does not matter. %%Name%% cannot match inside
                    // %%PluginName%% or %%ApplicationName%%, because in those the text between the
                    // leading percent signs and Name differs.
                    content = content.Replace("%%PluginName%%", pluginName);
                    content = content.Replace("%%ApplicationName%%", applicationName);
                    content = content.Replace("%%Company%%", company);
                    content = content.Replace("%%Copyright%%", copyright);
                    content = content.Replace("%%PluginApiDllPath%%", pluginApiDllPath);
                    content = content.Replace("%%PluginDirectoryPath%%", pluginDirectoryPath);
                    content = content.Replace("%%ProjectGuid%%", projectGuid);
                    content = content.Replace("%%SolutionGuid%%", solutionGuid);

                    // Any exception while reading or writing is reported and turned into false,
                    // which stops the caller's chain of extractions.
                    return IoHelpers.WriteTextFile(Path.Combine(solutionDirectoryPath, relativeFilePath), content);
                }
                catch (Exception ex)
                {
                    this.Error(2, "Cannot extract text file", ex);
                    return false;
                }
            }

            // Works like ExtractFile but writes the bytes unchanged, so the images go through no
            // placeholder substitution.
            Boolean ExtractBinaryFile(String resourceFileName, String relativeFilePath)
            {
                try
                {
                    relativeFilePath = relativeFilePath.Replace('\\', Path.DirectorySeparatorChar);

                    var content = EmbeddedResources.ReadBinaryFile($"{nameof(Zalbevan)}.{nameof(EvleRa)}.Template.{resourceFileName}");

                    return IoHelpers.WriteBinaryFile(Path.Combine(solutionDirectoryPath, relativeFilePath), content);
                }
                catch (Exception ex)
                {
                    this.Error(2, "Cannot extract binary file", ex);
                    return false;
                }
            }

            // The message shows the outer folder. Files are then placed in its src subfolder,
            // except .gitignore, which lands one level up.
            Console.WriteLine("Creating plugin solution in '" + solutionDirectoryPath + "'");

            // Solution directory must be an empty directory
            solutionDirectoryPath = Path.Combine(solutionDirectoryPath, "src");
            // Refusing an existing src folder keeps a second run from overwriting a project that
            // was already generated or edited.
            if (Directory.Exists(solutionDirectoryPath))
            {
                return this.Error(2, "Directory already exists");
            }

            if (!IoHelpers.EnsureDirectoryExists(solutionDirectoryPath))
            {
                return this.Error(2, "Cannot create directory");
            }

            // Extract plugin template to the solution directory
            if (!ExtractFile("gitignore", @"..\.gitignore") ||
                !ExtractFile("editorconfig", ".editorconfig") ||
                !ExtractFile("Plugin.sln", $"{pluginName}.sln") ||
                !ExtractFile("Directory.Build.props", "Directory.Build.props") ||
                !ExtractFile("Plugin.csproj", $"{pluginName}\\{pluginName}.csproj") ||
                !ExtractFile("Plugin.csproj.user", $"{pluginName}\\{pluginName}.csproj.user") ||
                !ExtractFile("App.config", $"{pluginName}\\App.config") ||
                !ExtractFile("AssemblyInfo.cs", $"{pluginName}\\Properties\\AssemblyInfo.cs") ||
                !ExtractBinaryFile("Icon16x16.png", $"{pluginName}\\Resources\\Icon16x16.png") ||
                !ExtractBinaryFile("Icon32x32.png", $"{pluginName}\\Resources\\Icon32x32.png") ||
                !ExtractBinaryFile("Icon48x48.png", $"{pluginName}\\Resources\\Icon48x48.png") ||
                !ExtractBinaryFile("Icon256x256.png", $"{pluginName}\\Resources\\Icon256x256.png") ||
                !ExtractFile("Plugin.cs", $"{pluginName}\\{pluginName}.cs") ||
                !ExtractFile("Application.cs", $"{pluginName}\\{applicationName}.cs") ||
                !ExtractFile("CounterAdjustment.cs", $"{pluginName}\\Adjustments\\CounterAdjustment.cs"))
            {
                // The || chain short-circuits, so extraction stops at the first file that fails
                // and the files already written stay on disk. The failure itself was already
                // reported inside the local function.
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Builds a plugin package. It copies the -input directory into a temporary directory and
        /// removes forbidden files there, so the input stays untouched. It then zips the result to
        /// -output.
        /// </summary>
        private Int32 Pack()
        {
            var inputDirectoryPath = this.CommandLine.GetOptionValue("input");
            if (String.IsNullOrEmpty(inputDirectoryPath))
            {
                return this.MissingOption("input");
            }

            var archiveFilePath = this.CommandLine.GetOptionValue("output");
            if (String.IsNullOrEmpty(archiveFilePath))
            {
                return this.MissingOption("output");
            }

            try
            {
                Tracer.Trace("Archive Path is: " + archiveFilePath);

                // The archive's parent folder is created first and any existing archive is
                // removed, because ZipFile.CreateFromDirectory throws if the destination file
                // already exists.
                IoHelpers.EnsureFileDirectoryExists(archiveFilePath);
                if (File.Exists(archiveFilePath))
                {
                    Tracer.Trace("Archive already exists, deleting old file...");
                    File.Delete(archiveFilePath);
                }

                using (var temporaryDirectory = new TemporaryDirectory())
                {
                    Tracer.Trace("Copying all files from: " + inputDirectoryPath);
                    temporaryDirectory.CopyAllFrom(inputDirectoryPath);

                    // Remove files that must not be shipped with the plugin
                    foreach (var fileInfo in temporaryDirectory.DirectoryInfo.EnumerateFiles())
                    {
                        // EnumerateFiles without a search option lists only top-level files, so
                        // forbidden names inside subfolders are kept.
                        if (this.ForbiddenBinaries.ContainsNoCase(fileInfo.Name) || this.ForbiddenExtensions.ContainsNoCase(fileInfo.Extension))
                        {
                            Tracer.Trace("Deleting a forbidden file: " + fileInfo.Name);
                            IoHelpers.DeleteFile(fileInfo.FullName);
                        }
                    }

                    // With includeBaseDirectory set to false, entries sit at the archive root, so
                    // the package unzips straight into the folder Install extracts it to.
                    ZipFile.CreateFromDirectory(temporaryDirectory.DirectoryPath, archiveFilePath, CompressionLevel.Optimal, false);
                    Tracer.Trace("Archive creation completed!");
                }
            }
            catch (Exception ex)
            {
                // Unlike the other commands, Pack reports failures with -1 and only the exception
                // message.
                return this.Error(-1, ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// Installs the package given by -path. Every step before copying is validation, and any
        /// failed check returns 2 before the plugin directory is created.
        /// </summary>
        public Int32 Install()
        {
            try
            {
                var timeElapsed = new TimeElapsed();

                var path = this.CommandLine.GetOptionValue("path");
                if (String.IsNullOrEmpty(path))
                {
                    return this.MissingOption("path");
                }

                // A relative -path is resolved against the current directory, so the messages and
                // checks below use the absolute path.
                path = Path.GetFullPath(path);
                this.WriteLine($"Installing plugin from '{path}'");

                if (!File.Exists(path))
                {
                    return this.Error(2, "File not found");
                }

                String pluginDirectoryPath;
                INativeApi api;

                // Unpack plugin into temporary directory and verify the metadata file
                String pluginName;
                using (var temporaryDirectory = new TemporaryDirectory())
                {
                    this.WriteLine("Unpacking plugin...");

                    if (!ZipHelpers.ExtractToDirectory(path, temporaryDirectory.DirectoryPath))
                    {
                        return this.Error(2, "Cannot unpack plugin package");
                    }

                    this.WriteLine("OK");

                    // Verify metadata
                    this.WriteLine("Verifying plugin metadata...");
                    // Metadata is read from the unpacked copy rather than the archive, so the
                    // checks below see exactly the files that will be copied.
                    if (!LibraryPackageMetadata.TryReadFromDirectory<PluginLibraryPackageMetadata>(temporaryDirectory.DirectoryPath, out var metadata))
                    {
                        return this.Error(2, "Plugin package metadata is missing or invalid");
                    }

                    pluginName = metadata.Name;
                    if (metadata.GetPackageType() != LibraryPackageType.Plugin)
                    {
                        return this.Error(2, "Invalid package type");
                    }

                    if (!metadata.VerifyName())
                    {
                        return this.Error(2, $"Invalid plugin name, regex pattern for plugin name is \"{LibraryPackageMetadata.LibraryPackageNameRegexPattern}\"");
                    }

                    if (String.IsNullOrEmpty(metadata.DisplayName))
                    {
                        return this.Error(2, "Missing plugin display name");
                    }

                    // The version must parse as System.Version. For example, "1.2.3" passes and
                    // "1.2-beta" is rejected.
                    if (!Version.TryParse(metadata.Version, out _))
                    {
                        return this.Error(2, "Invalid plugin version");
                    }

                    if (String.IsNullOrEmpty(metadata.PluginFileName))
                    {
                        return this.Error(2, "Missing plugin file name");
                    }

                    // A file name being set is not enough: GetPluginFilePath must also return a
                    // non-empty path for the unpacked directory.
                    if (String.IsNullOrEmpty(metadata.GetPluginFilePath(temporaryDirectory.DirectoryPath)))
                    {
                        return this.Error(2, "Missing plugin file");
                    }

                    this.WriteLine("OK");

                    // Install plugin
                    this.WriteLine($"Installing plugin '{metadata.PluginFileName}'...");

                    // Plugin must not exist
                    pluginDirectoryPath = PluginPackageInstaller.GetPluginDirectoryPath(pluginName);
                    // Installing over an existing directory is refused rather than merged, so
                    // files from two versions never mix.
                    if (Directory.Exists(pluginDirectoryPath))
                    {
                        return this.Error(2, "Plugin is already installed. You need to uninstall the old version first.");
                    }

                    // We need to get the native API before copying any files since the API preload
                    // all of existing Zalbevan assemblies and files.
                    api = this.GetNativeApi();

                    // Create plugin directory
                    if (!IoHelpers.EnsureDirectoryExists(pluginDirectoryPath))
                    {
                        return this.Error(2, "Cannot create plugin directory");
                    }

                    // Copy all files in the root directory
                    IoHelpers.CopyFiles(temporaryDirectory.DirectoryPath, "*.*", pluginDirectoryPath, false);

                    // Copy all files in the .metadata directory
                    var metadataDirectoryPath = Path.Combine(temporaryDirectory.DirectoryPath, LibraryPackageMetadata.MetadataDirectoryName);
                    // Only three parts of the package are installed: its top-level files, the
                    // metadata folder if present, and the folder named by GetPluginDirectoryName.
                    // Other subfolders are not copied.
                    if (Directory.Exists(metadataDirectoryPath))
                    {
                        IoHelpers.CopyDirectory(metadataDirectoryPath, Path.Combine(pluginDirectoryPath, LibraryPackageMetadata.MetadataDirectoryName), false);
                    }

                    // Move plugin native directory to the target directory
                    var pluginDirectoryName = metadata.GetPluginDirectoryName();
                    var source = Path.Combine(temporaryDirectory.DirectoryPath, pluginDirectoryName);
                    var target = Path.Combine(pluginDirectoryPath, pluginDirectoryName);

                    IoHelpers.CopyDirectory(source, target, false);
                }

                // Call install hook if there is one
                var installer = new PluginPackageInstaller(api);
                // The hooks run after the using block has disposed the temporary directory, so the
                // installer reads its metadata from the installed copy.
                if (!installer.ExtractMetadataFromDirectory(pluginDirectoryPath))
                {
                    return this.Error(2, "Cannot extract metadata");
                }

                var processNamesToClose = installer.CallGetProcessNamesToCloseBeforeInstallMethod();
                // With ?. a null result gives null, and null > 0 is false, so both null and an
                // empty array let installation continue.
                if (processNamesToClose?.Length > 0)
                {
                    return this.Error(2, $"The following processes must be closed before installation: {String.Join(", ", processNamesToClose)}");
                }

                if (!installer.CallInstallMethod())
                {
                    return this.Error(2, "Plugin 'Install' method failed");
                }

                this.WriteLine("OK");

                // Elapsed time is shown in seconds with one decimal place; for example, 2340 ms
                // prints as 2.3.
                this.WriteLine($"Plugin '{installer.PluginName}' was successfully installed in {(timeElapsed.TotalMilliseconds / 1000d):N1} seconds");
                return 0;
            }
            catch (Exception ex)
            {
                return this.Error(2, "Cannot install plugin", ex);
            }
        }

        /// <summary>
        /// Removes the installed plugin named by -name. The plugin's own uninstall hook runs in a
        /// child process, and the directory is deleted here only if that child succeeds.
        /// </summary>
        public Int32 Uninstall()
        {
            try
            {
                var timeElapsed = new TimeElapsed();

                var pluginName = this.CommandLine.GetOptionValue("name");
                if (String.IsNullOrEmpty(pluginName))
                {
                    return this.MissingOption("name");
                }

                // Trimming the extension before the suffix lets a package file name be passed:
                // StockMarketTrackerPlugin.lplug4 becomes StockMarketTrackerPlugin and then
                // StockMarketTracker. In the opposite order, Plugin would not yet be at the end.
                pluginName = pluginName.TrimEndNoCase(".lplug4");
                pluginName = pluginName.TrimEndNoCase("Plugin");

                this.WriteLine($"Uninstalling plugin '{pluginName}'");

                var pluginDirectoryPath = PluginPackageInstaller.GetPluginDirectoryPath(pluginName);
                // A plugin that is not installed counts as success, so the run prints Succeeded
                // and exits with 0.
                if (!Directory.Exists(pluginDirectoryPath))
                {
                    this.WriteLine($"Plugin directory does not exist: '{pluginDirectoryPath}'");
                    return 0;
                }

                // Verify metadata
                this.WriteLine("Verifying plugin metadata...");
                if (!LibraryPackageMetadata.TryReadFromDirectory<PluginLibraryPackageMetadata>(pluginDirectoryPath, out var metadata))
                {
                    return this.Error(2, "Plugin package metadata is missing or invalid");
                }

                if (metadata.GetPackageType() != LibraryPackageType.Plugin)
                {
                    return this.Error(2, "Invalid package type");
                }

                // Matching the requested name against the metadata ensures the directory about to
                // be deleted holds the plugin that was asked for.
                if (!pluginName.EqualsNoCase(metadata.Name))
                {
                    return this.Error(2, $"Plugin names do not match : '{pluginName}' and '{metadata.Name}'");
                }

                this.WriteLine("OK");

                this.WriteLine("Uninstalling plugin...");

                // Here the native API is used only for ShellExecute, which runs the child process
                // and returns its exit code and output.
                var api = this.GetNativeApi();

                // The hook runs in a child EvleRa started with "u2", and only a zero exit code
                // lets deletion proceed.
                var arguments = $"\"{this.ExecutableFilePath}\" u2 -path=\"{pluginDirectoryPath}\"";
                // Off Windows the .exe runs under Mono, as Helpers.StartZalbevanExecutable starts it.
                if (!Helpers.IsWindows() && (Type.GetType("Mono.Runtime") != null))
                {
                    arguments = "mono " + arguments;
                }

                try
                {
                    var exitCode = api.GetNativeMethods().ShellExecute(arguments, out var output, out _);
                    // A negative exit code is treated as the child never having started, which is
                    // kept apart from a hook that ran and failed.
                    if (exitCode < 0)
                    {
                        return this.Error(2, "Cannot start EvleRa");
                    }

                    // The child's output is echoed before its exit code is checked, so hook
                    // messages are visible whether or not it succeeded.
                    this.WriteLine(output);

                    // A non-zero exit from the child leads to Halt with code 2 before the plugin
                    // directory is touched.
                    if (exitCode != 0)
                    {
                        this.Halt(2);
                    }
                }
                catch (Exception ex)
                {
                    return this.Error(2, "Cannot start EvleRa", ex);
                }

                this.WriteLine("OK");

                // Remove plugin directory
                this.WriteLine("Deleting plugin directory...");

                // We must wait for the EvleRa process to exit
                System.Threading.Thread.Sleep(1000);

                // After the first one-second wait, each of the five attempts waits another second
                // before deleting. Deletion is therefore tried at about 2, 3, 4, 5 and 6 seconds,
                // and the command reports failure after roughly 6 seconds.
                for (var i = 0; i < 5; i++)
                {
                    System.Threading.Thread.Sleep(1000);
                    if (IoHelpers.DeleteDirectory(pluginDirectoryPath))
                    {
                        this.WriteLine("OK");
                        this.WriteLine($"Plugin '{pluginName}' was successfully uninstalled in {(timeElapsed.TotalMilliseconds / 1000d):N1} seconds");
                        return 0;
                    }
                }

                return this.Error(2, "Cannot delete plugin directory");
            }
            catch (Exception ex)
            {
                return this.Error(2, "Cannot uninstall plugin", ex);
            }
        }

        /// <summary>
        /// Entry point of the hidden u2 command, run in the child process that Uninstall starts
        /// with -path set to the installed plugin directory. Its exit code is the signal Uninstall
        /// checks: 0 lets the parent delete the directory, and anything else stops it.
        /// </summary>
        public Int32 CallUninstallMethod()
        {
            try
            {
                var path = this.CommandLine.GetOptionValue("path");
                if (String.IsNullOrEmpty(path))
                {
                    return this.MissingOption("path");
                }

                var installer = new PluginPackageInstaller(this.GetNativeApi());
                if (!installer.ExtractMetadataFromDirectory(path))
                {
                    return this.Error(2, "Cannot extract metadata");
                }

                var processNamesToClose = installer.CallGetProcessNamesToCloseBeforeUninstallMethod();
                // The same null-or-empty rule as in Install applies: only a non-empty list of
                // process names blocks the uninstall.
                if (processNamesToClose?.Length > 0)
                {
                    return this.Error(2, $"The following processes must be closed before uninstallation: {String.Join(", ", processNamesToClose)}");
                }

                if (!installer.CallUninstallMethod())
                {
                    return this.Error(2, "Plugin 'Uninstall' method failed");
                }

                return 0;
            }
            catch (Exception ex)
            {
                return this.Error(2, "Cannot delete directory", ex);
            }
        }

        /// <summary>
        /// Loads the native API with a null argument. A null result reports an error and halts with
        /// code 2, and callers use the returned value without checking it.
        /// </summary>
        private INativeApi GetNativeApi()
        {
            var api = NativeApiLoader.Load(null);
            if (api == null)
            {
                this.Halt(this.Error(2, "Cannot initialize native API"));
            }

            return api;
        }
    }
}
