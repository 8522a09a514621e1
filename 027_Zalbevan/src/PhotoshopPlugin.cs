/*
 * Drives the image editor from a hardware controller: RunCommand turns button presses and
 * ApplyAdjustment turns dial or encoder turns into named PhotoshopConnection messages, CEP script
 * strings, keystrokes or camera-raw window calls. The install overrides copy or unzip embedded
 * resources into the editor's generator and CEP folders, and the uninstall overrides delete those
 * folders. Load watches the keyboard-shortcut settings file to rebuild shortcut actions and calls
 * Connect when the client runs; Connect reloads recorded actions, fetches layer data, and starts
 * an HTTP listener whose port goes into a file and whose posted JSON replaces the cached
 * LayerData. That LayerData, written from background threads, decides which adjustment-layer
 * message a turn sends, while the control-dial state set by the CD* commands decides what the dial
 * does. Disconnect, run on unload and when the client stops, closes the listener and deletes the
 * port file.
 */
namespace Zalbevan
{
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.IO.Compression;
   using System.Linq;
   using System.Net;
   using System.Text;
   using System.Threading;
   using System.Threading.Tasks;
   using Newtonsoft.Json;

   /// <summary>
   /// Reads and replaces Actions and Modes and uses ClientApplication and CurrentSubMode inherited
   /// from AdobePlugin; one instance holds all connection, listener, shortcut and dial state, so
   /// every entry point below works on the same fields.
   /// </summary>
   public class PhotoshopPlugin : AdobePlugin
   {
      /// <summary>
      /// Latest description of the active layer. The constructor sets an empty LayerData, the
      /// startup task in Connect replaces it, and each POST to the listener replaces it again;
      /// ApplyAdjustment reads it to choose the message for every Adjustment* and SatScroll* turn.
      /// </summary>
      private LayerData _layerData;

      /// <summary>
      /// Calls WhichVersionIsInstalled on every read instead of caching, so Install, InstallAdmin,
      /// GetZipDirectories and Load each detect the installed version afresh at the moment they
      /// run.
      /// </summary>
      private PhotoshopHelpers.PhothoshopVersion Version
      {
         get { return PhotoshopHelpers.WhichVersionIsInstalled(); }
      }

      // This method is called when the plugin is installed
      // You must override it if your plugin requires separate procedures of the plugin installation
      public override Boolean Install()
      {
         // On a Mac with the CC version detected, installation reports success without copying
         // anything. The && short-circuits, so Version is only queried on a Mac.
         if (Helpers.IsMacintosh() && (this.Version == PhotoshopHelpers.PhothoshopVersion.Adobe_Photoshop_CC))
         {
            return true;
         }

         // Everywhere else the plain resource folders from GetDirectories are copied, and
         // InstallFiles' success flag becomes the result.
         return this.InstallFiles();
      }

      public override Boolean InstallAdmin()
      {
         // The same Mac CC short-circuit as Install, but the admin path unpacks the zip payloads
         // from GetZipDirectories instead of copying plain files.
         if (Helpers.IsMacintosh() && (this.Version == PhotoshopHelpers.PhothoshopVersion.Adobe_Photoshop_CC))
            return true;

         return this.InstallZipFiles();
      }

      /// <summary>
      /// Copies every embedded resource under each folder prefix into the paired destination
      /// directory. Pairs are handled in dictionary order, and the first exception stops the
      /// remaining pairs and yields false; files already copied for earlier pairs stay where they
      /// are.
      /// </summary>
      public Boolean InstallFiles()
      {
         try
         {
            foreach (var pair in this.GetDirectories())
            {
               var resourceDirectoryPath = pair.Key;
               var destinationDirectoryPath = pair.Value;
               Tracer.Trace($"Installing '{resourceDirectoryPath}'");

               // The destination is created up front when absent; Directory.CreateDirectory also
               // creates any missing parent folders, so a deep destination path needs no extra
               // step.
               if (Directory.Exists(destinationDirectoryPath) == false)
               {
                  Tracer.Trace($"Creating directory '{destinationDirectoryPath}'");
                  Directory.CreateDirectory(destinationDirectoryPath);
               }

               // Resource names are the prefix, a dot, then the file name, so skipping Length + 1
               // characters leaves the bare name: prefix "A.B" has length 3, len is 4, and
               // "A.B.c.txt" becomes "c.txt".
               var len = resourceDirectoryPath.Length + 1;
               foreach (var manifestResourceName in this.Assembly.GetFilesInFolder(resourceDirectoryPath))
               {
                  var fileName = manifestResourceName.Substring(len);
                  var destinationFilePath = Path.Combine(destinationDirectoryPath, fileName);
                  this.Assembly.ExtractFile(manifestResourceName, destinationFilePath);
               }

               Tracer.Trace("Installed");
            }

            return true;
         }
         catch (Exception ex)
         {
            // Exceptions are only traced; callers learn of the failure solely through the false
            // return below.
            Tracer.Trace("Cannot install plugin", ex);
         }

         return false;
      }

      /// <summary>
      /// For each resource prefix, writes every embedded archive to a temporary directory and
      /// unpacks it into the destination folder. The first exception, from any archive or pair,
      /// skips everything still pending and makes the method return false.
      /// </summary>
      public Boolean InstallZipFiles()
      {
         try
         {
            foreach (var pair in this.GetZipDirectories())
            {
               var resourceDirectoryPath = pair.Key;
               var destinationDirectoryPath = pair.Value;
               Tracer.Trace($"Installing '{resourceDirectoryPath}' to '{destinationDirectoryPath}'");

               if (Directory.Exists(destinationDirectoryPath) == false)
               {
                  Tracer.Trace($"Creating directory '{destinationDirectoryPath}'");
                  Directory.CreateDirectory(destinationDirectoryPath);
               }

               // Resource names are the folder prefix, a dot, then the file name. For the prefix
               // "Zalbevan.Payload.NodePlugin" (26 characters), len is 27, so
               // "Zalbevan.Payload.NodePlugin.gen.zip" yields "gen.zip".
               var len = resourceDirectoryPath.Length + 1;
               // Every manifest resource under the prefix is treated as an archive; nothing checks
               // its extension before the last four characters are cut off below.
               foreach (var manifestResourceName in this.Assembly.GetFilesInFolder(resourceDirectoryPath))
               {
                  var fileFullName = manifestResourceName.Substring(len);
                  // Drops the final four characters, the ".zip" of a name like "gen.zip", leaving
                  // "gen". A name shorter than four characters makes Remove throw
                  // ArgumentOutOfRangeException, which the outer catch turns into a false result.
                  var index = fileFullName.Length - 4;
                  var fileName = fileFullName.Remove(index, 4);
                  var destinationFilePath = Path.Combine(destinationDirectoryPath, fileName);
                  // Removes a folder named after the archive before unpacking.
                  // ZipFile.ExtractToDirectory(string, string) throws IOException when a file it
                  // would write already exists, so leftovers from an earlier install at those
                  // paths would otherwise abort this one.
                  if(Directory.Exists(destinationFilePath))
                     Directory.Delete(destinationFilePath, true);

                  // The archive copy lives inside a TemporaryDirectory whose lifetime ends with
                  // this using block, after ExtractToDirectory has finished reading it.
                  using (var tempDir = new TemporaryDirectory())
                  {
                     var temporaryFilePath = Path.Combine(tempDir.DirectoryPath, fileFullName);
                     // Writes the embedded archive to a file named like the resource, for example
                     // "gen.zip", inside the temporary directory.
                     this.Assembly.ExtractFile(manifestResourceName, temporaryFilePath);

                     // Builds the same path as temporaryFilePath, so the archive is read back from
                     // exactly where ExtractFile wrote it.
                     var zipFilePath = Path.Combine(tempDir.DirectoryPath, fileFullName);
                     Tracer.Trace($"Unpacking to '{destinationDirectoryPath}'");
                     // Entries are placed relative to destinationDirectoryPath, not inside the
                     // archive-named folder, so the archive's own internal layout decides where
                     // its files end up.
                     ZipFile.ExtractToDirectory(zipFilePath, destinationDirectoryPath);
                  }

                  // Archives made on macOS often carry a __MACOSX metadata folder; it is deleted
                  // after each archive is unpacked so it does not stay in the destination.
                  var macOsxDir = Path.Combine(destinationDirectoryPath, "__MACOSX");
                  if (Directory.Exists(macOsxDir))
                     Directory.Delete(macOsxDir, true);
               }

               Tracer.Trace("Installed");
            }

            return true;
         }
         catch (Exception ex)
         {
            // The first failing archive stops all remaining ones and the method returns false;
            // archives already unpacked before the failure remain in place.
            Tracer.Trace("Cannot install plugin", ex);
         }

         return false;
      }

      // This method is called when the plugin is uninstalled
      // You must override it if your plugin requires separate procedures of the plugin uninstallation
      public override Boolean Uninstall()
      {
         // Mirrors Install by removing the GetDirectories folders, though there is no Mac CC
         // short-circuit on this path.
         return this.UninstallFiles();
      }

      public override Boolean UninstallAdmin()
      {
         // Mirrors InstallAdmin by removing the folders that the zip payloads were installed
         // under.
         return this.UninstallZip();
      }

      /// <summary>
      /// Recomputes, for each zip resource, the archive-named folder exactly as InstallZipFiles
      /// does and deletes it recursively. The destination directories themselves stay, and files an
      /// archive placed outside its archive-named folder are not touched.
      /// </summary>
      public Boolean UninstallZip()
      {
         try
         {
            foreach (var pair in this.GetZipDirectories())
            {
               var resourceDirectoryPath = pair.Key;
               var destinationDirectoryPath = pair.Value;
               var len = resourceDirectoryPath.Length + 1;
               foreach (var manifestResourceName in this.Assembly.GetFilesInFolder(resourceDirectoryPath))
               {
                  var fileFullName = manifestResourceName.Substring(len);
                  var index = fileFullName.Length - 4;
                  // Same prefix skip and ".zip" removal as the install path, so the resource
                  // "gen.zip" maps to the folder "gen" under its destination.
                  var fileName = fileFullName.Remove(index, 4);

                  var destinationFilePath = Path.Combine(destinationDirectoryPath, fileName);
                  Tracer.Trace($"Uninstalling '{destinationFilePath}'");

                  // A folder that is already gone is skipped, so a second uninstall finds nothing
                  // and deletes nothing.
                  if (Directory.Exists(destinationFilePath))
                  {
                     Tracer.Trace($"Deleting directory '{destinationFilePath}'");
                     Directory.Delete(destinationFilePath, true);
                  }
               }

               Tracer.Trace("Uninstalled");
            }
         }
         catch (Exception ex)
         {
            Tracer.Trace("Cannot uninstall plugin", ex);
         }

         return true;
      }

      /// <summary>
      /// Deletes each whole destination directory from GetDirectories recursively, which removes
      /// everything inside it, including files that never came from the embedded resources.
      /// </summary>
      public Boolean UninstallFiles()
      {
         try
         {
            foreach (var pair in this.GetDirectories())
            {
               var resourceDirectoryPath = pair.Key;
               var destinationDirectoryPath = pair.Value;
               Tracer.Trace($"Uninstalling '{resourceDirectoryPath}'");

               if (Directory.Exists(destinationDirectoryPath))
               {
                  Tracer.Trace($"Deleting directory '{destinationDirectoryPath}'");
                  Directory.Delete(destinationDirectoryPath, true);
               }

               Tracer.Trace("Uninstalled");
            }
         }
         catch (Exception ex)
         {
            Tracer.Trace("Cannot uninstall plugin", ex);
         }

         return true;
      }

      /// <summary>
      /// Maps each embedded resource prefix to the folder its archives unpack into: the generator
      /// directory for the detected version and the CEP directory. The dictionary is built fresh on
      /// every call, so Version is re-detected each time, and a duplicate key in this initializer
      /// would throw ArgumentException.
      /// </summary>
      private Dictionary<string, string> GetZipDirectories()
      {
         return new Dictionary<string, string>()
         {
            { "Zalbevan.Payload.NodePlugin", PhotoshopHelpers.GetGeneratorDirectory(this.Version) },
            { "Zalbevan.Payload.CEPPlugin", PhotoshopHelpers.GetCEPDirectory() },
         };
      }

      /// <summary>
      /// Prefix-to-destination map for plain file copying, read by both InstallFiles and
      /// UninstallFiles; any pair added here is copied on install and its destination deleted
      /// wholesale on uninstall.
      /// </summary>
      private Dictionary<string, string> GetDirectories()
      {
         return new Dictionary<string, string>()
         {
         };
      }

      private String GetPluginDirectory()
      {
         var pluginDirectory = Path.Combine(PhotoshopHelpers.GetGeneratorDirectory(this.Version), "zalbevan.generate");
         Tracer.Trace($"Plugin directory: '{pluginDirectory}'");
         return pluginDirectory;
      }

      /// <summary>
      /// Filled by ReadActionsFromShortcutFile and null until a read succeeds, including when that
      /// method returns early for the CC version.
      /// </summary>
      public PluginAction[] ShortcutsCommands { get; private set; }

      /// <summary>
      /// One parameter per shortcut command, built from each command's Name, which is the value
      /// RunCommand matches its incoming parameter against to find the keystroke.
      /// </summary>
      public PluginActionParameter[] ShortcutCommandParameters { get; private set; }

      /// <summary>
      /// Adjustment shortcuts read from the same settings file, stored apart from the commands so
      /// each gets its own parameter list.
      /// </summary>
      public PluginAction[] ShortcutsAdjustments { get; private set; }

      /// <summary>
      /// Parameters for ShortcutsAdjustments, built the same way and matched by Name in
      /// RunCommand's ShortcutAdjustments case.
      /// </summary>
      public PluginActionParameter[] ShortcutAdjustentParameters { get; private set; }

      /// <summary>
      /// The control dial's current role. The CD* commands in RunCommand set it;
      /// HandleControlDialAdjustment reads it on each turn and HandleControlDialPress on
      /// ResetControlDial. Its default value is zoom, the first member.
      /// </summary>
      private enum ControlDialState
      {
         zoom,
         arrows,
         blendingModeLayer,
         blendingModeBrush,
         layerUpDown
      }

      private DeviceControl[] _deviceControlsEncoders = new DeviceControl[]
      {
            new DeviceControl(DeviceControlCode.F5, DeviceControlModifier.None, DeviceControlType.encoder),
            new DeviceControl(DeviceControlCode.F5, DeviceControlModifier.Ctrl, DeviceControlType.encoder),

            new DeviceControl(DeviceControlCode.F6, DeviceControlModifier.None, DeviceControlType.encoder),
            new DeviceControl(DeviceControlCode.F6, DeviceControlModifier.Ctrl, DeviceControlType.encoder),

            new DeviceControl(DeviceControlCode.F12, DeviceControlModifier.None, DeviceControlType.encoder),
            new DeviceControl(DeviceControlCode.F12, DeviceControlModifier.Ctrl, DeviceControlType.encoder),

            new DeviceControl(DeviceControlCode.n1, DeviceControlModifier.Shift, DeviceControlType.encoder),
            new DeviceControl(DeviceControlCode.n1, DeviceControlModifier.ShiftAlt, DeviceControlType.encoder),

            new DeviceControl(DeviceControlCode.F4, DeviceControlModifier.Shift, DeviceControlType.encoder),
            new DeviceControl(DeviceControlCode.F4, DeviceControlModifier.ShiftAlt, DeviceControlType.encoder),

            new DeviceControl(DeviceControlCode.F3, DeviceControlModifier.Shift, DeviceControlType.encoder),
            new DeviceControl(DeviceControlCode.F3, DeviceControlModifier.ShiftAlt, DeviceControlType.encoder),

            new DeviceControl(DeviceControlCode.F2, DeviceControlModifier.Shift, DeviceControlType.encoder),
            new DeviceControl(DeviceControlCode.F2, DeviceControlModifier.ShiftAlt, DeviceControlType.encoder),

            new DeviceControl(DeviceControlCode.n2, DeviceControlModifier.Shift, DeviceControlType.encoder),
            new DeviceControl(DeviceControlCode.n2, DeviceControlModifier.ShiftAlt, DeviceControlType.encoder),

            new DeviceControl(DeviceControlCode.n3, DeviceControlModifier.Shift, DeviceControlType.encoder),
            new DeviceControl(DeviceControlCode.n3, DeviceControlModifier.ShiftAlt, DeviceControlType.encoder),

            new DeviceControl(DeviceControlCode.n8, DeviceControlModifier.Shift, DeviceControlType.encoder),
            new DeviceControl(DeviceControlCode.n8, DeviceControlModifier.ShiftAlt, DeviceControlType.encoder),

            new DeviceControl(DeviceControlCode.n5, DeviceControlModifier.Shift, DeviceControlType.encoder),
            new DeviceControl(DeviceControlCode.n5, DeviceControlModifier.ShiftAlt, DeviceControlType.encoder),

            new DeviceControl(DeviceControlCode.n4, DeviceControlModifier.Shift, DeviceControlType.encoder),
            new DeviceControl(DeviceControlCode.n4, DeviceControlModifier.ShiftAlt, DeviceControlType.encoder),

            new DeviceControl(DeviceControlCode.n6, DeviceControlModifier.Shift, DeviceControlType.encoder),
            new DeviceControl(DeviceControlCode.n6, DeviceControlModifier.ShiftAlt, DeviceControlType.encoder),

            new DeviceControl(DeviceControlCode.n7, DeviceControlModifier.Shift, DeviceControlType.encoder),
            new DeviceControl(DeviceControlCode.n7, DeviceControlModifier.ShiftAlt, DeviceControlType.encoder),

            new DeviceControl(DeviceControlCode.F7, DeviceControlModifier.None, DeviceControlType.encoder),
            new DeviceControl(DeviceControlCode.F7, DeviceControlModifier.Ctrl, DeviceControlType.encoder)            
      };

      /// <summary>
      /// The allowed button assignments given to every layout item that UpdatePhotoshopActions
      /// creates for a recorded action. Each key code appears twice, paired with two different
      /// modifier variants.
      /// </summary>
      private DeviceControl[] _deviceControlsButtons = new DeviceControl[]
      {
              new DeviceControl((DeviceControlCode)114,    DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)114,    DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)115,    DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)115,    DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)116,    DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)116,    DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)49,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)49,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)50,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)50,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)51,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)51,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)52,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)52,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)53,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)53,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)54,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)54,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)91,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)91,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)89,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)89,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)94,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)94,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)80,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)80,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)81,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)81,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)82,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)82,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)83,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)83,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)84,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)84,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)85,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)85,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)86,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)86,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)87,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)87,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)102,    DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)102,    DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)97,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)97,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)88,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)88,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)76,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)76,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)77,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)77,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)78,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)78,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)79,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)79,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)66,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)66,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)67,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)67,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)68,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)68,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)69,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)69,     DeviceControlModifier.Ctrl     ),

              new DeviceControl((DeviceControlCode)70,     DeviceControlModifier.None     ),
              new DeviceControl((DeviceControlCode)70,     DeviceControlModifier.Ctrl     ),


              new DeviceControl(DeviceControlCode.F5,       DeviceControlModifier.None     ),
              new DeviceControl(DeviceControlCode.F5,       DeviceControlModifier.Ctrl     ),

              new DeviceControl(DeviceControlCode.F6,       DeviceControlModifier.None     ),
              new DeviceControl(DeviceControlCode.F6,       DeviceControlModifier.Ctrl     ),

              new DeviceControl(DeviceControlCode.F12,      DeviceControlModifier.None     ),
              new DeviceControl(DeviceControlCode.F12,      DeviceControlModifier.Ctrl     ),

              new DeviceControl(DeviceControlCode.n1,       DeviceControlModifier.Shift    ),
              new DeviceControl(DeviceControlCode.n1,       DeviceControlModifier.ShiftAlt ),

              new DeviceControl(DeviceControlCode.F4,       DeviceControlModifier.Shift    ),
              new DeviceControl(DeviceControlCode.F4,       DeviceControlModifier.ShiftAlt ),

              new DeviceControl(DeviceControlCode.F3,       DeviceControlModifier.Shift    ),
              new DeviceControl(DeviceControlCode.F3,       DeviceControlModifier.ShiftAlt ),

              new DeviceControl(DeviceControlCode.F2,       DeviceControlModifier.Shift    ),
              new DeviceControl(DeviceControlCode.F2,       DeviceControlModifier.ShiftAlt ),

              new DeviceControl(DeviceControlCode.n2,       DeviceControlModifier.Shift    ),
              new DeviceControl(DeviceControlCode.n2,       DeviceControlModifier.ShiftAlt ),

              new DeviceControl(DeviceControlCode.n3,       DeviceControlModifier.Shift    ),
              new DeviceControl(DeviceControlCode.n3,       DeviceControlModifier.ShiftAlt ),

              new DeviceControl(DeviceControlCode.n8,       DeviceControlModifier.Shift    ),
              new DeviceControl(DeviceControlCode.n8,       DeviceControlModifier.ShiftAlt ),

              new DeviceControl(DeviceControlCode.n5,       DeviceControlModifier.Shift    ),
              new DeviceControl(DeviceControlCode.n5,       DeviceControlModifier.ShiftAlt ),

              new DeviceControl(DeviceControlCode.n4,       DeviceControlModifier.Shift    ),
              new DeviceControl(DeviceControlCode.n4,       DeviceControlModifier.ShiftAlt ),

              new DeviceControl(DeviceControlCode.n6,       DeviceControlModifier.Shift    ),
              new DeviceControl(DeviceControlCode.n6,       DeviceControlModifier.ShiftAlt ),

              new DeviceControl(DeviceControlCode.n7,       DeviceControlModifier.Shift    ),
              new DeviceControl(DeviceControlCode.n7,       DeviceControlModifier.ShiftAlt ),

              new DeviceControl(DeviceControlCode.F7,       DeviceControlModifier.None     ),
              new DeviceControl(DeviceControlCode.F7,       DeviceControlModifier.Ctrl     )
      };

      /// <summary>
      /// Read only in Connect; when false no HTTP listener starts, so _layerData changes only
      /// through the startup fetch in Connect.
      /// </summary>
      private Boolean _listeningEnabled = true;

      private Int32 _pollingPeriod = 10;
      /// <summary>
      /// One window instance that Load also hands to the PhotoshopApplication; its Opened and
      /// Closed events drive UpdateMode, and its Parameters feed the CameraRawAdjustments parameter
      /// list.
      /// </summary>
      private CameraRawWindow _cameraRawWindow = new CameraRawWindow();
      /// <summary>
      /// Left at zoom, the enum's first member, until one of the CD* commands changes it.
      /// </summary>
      private ControlDialState _controlDialState;
      /// <summary>
      /// Created in the constructor and replaced with a fresh instance on each Connect; Disconnect
      /// disconnects whichever instance is current at that moment.
      /// </summary>
      private PhotoshopConnection _photoshopConnection;

      /// <summary>
      /// With both fields set here, ApplyAdjustment, RunCommand and Disconnect do not meet a null
      /// in these two fields even if they run before the first Connect.
      /// </summary>
      public PhotoshopPlugin()
      {
         this._layerData = new LayerData();
         this._photoshopConnection = new PhotoshopConnection();
      }

      private void RemoveNodePortFile()
      {
         var pluginDataPath = PhotoshopHelpers.GetPluginDataDirectory();
         var filename = Path.Combine(pluginDataPath, "socket_node.port");
         if (File.Exists(filename))
            File.Delete(filename);
      }

      /// <summary>
      /// Watcher on the shortcut settings file; Load creates it only when the settings directory
      /// exists, so it can be null, which the ?. in Unload allows for.
      /// </summary>
      FileSystemWatcher fw;

      /// <summary>
      /// Set by the listening task once a port binds; it stays null if Disconnect runs before that,
      /// which the ?. in Disconnect covers.
      /// </summary>
      HttpListener httpListener = null;
      /// <summary>
      /// The port TryBindListenerOnFreePort picked, also written as text to socket_node_post.port.
      /// </summary>
      Int32 httpListenerPort;
      /// <summary>
      /// Last raw action list received. It starts empty, so the first non-empty response always
      /// counts as a change in GetPhotoShopActions, while an empty response never does.
      /// </summary>
      private String actionsRaw = "";
      //helper stuff to store the port number
      private Boolean WriteHttpListenerPortToFile(Int32 port)
      {
         // Writes the port as plain decimal text, so port 51234 becomes the file content "51234",
         // in socket_node_post.port under the plugin data directory, creating that directory first
         // when absent.
         var path = Path.Combine(PhotoshopHelpers.GetPluginDataDirectory(), "socket_node_post.port");
         if (!Directory.Exists(PhotoshopHelpers.GetPluginDataDirectory()))
         {
            var info = Directory.CreateDirectory(PhotoshopHelpers.GetPluginDataDirectory());
         }

         // A failed write only produces a warning and a false result; Connect ignores the result
         // and the listener keeps serving.
         try
         {
            File.WriteAllText(path, port.ToString());
            return true;
         }
         catch (Exception e)
         {
            Tracer.Warning($"Cannot write HTTP listener port to file: {e.Message}");
         }

         return false;
      }

      /// <summary>
      /// Returns true only when the file existed and was deleted; a missing file and a failed
      /// delete both yield false, and Disconnect ignores the result either way.
      /// </summary>
      private Boolean RemoveHttpListenerPortFile()
      {
         var path = Path.Combine(PhotoshopHelpers.GetPluginDataDirectory(), "socket_node_post.port");
         try
         {
            if(File.Exists(path))
            {
               File.Delete(path);
               return true;
            }
         }
         catch (Exception e)
         {
            Tracer.Warning($"Cannot delete HTTP listener port file: {e.Message}");
         }

         return false;
      }

      /// <summary>
      /// Both watcher handlers re-read the whole shortcut file. FileSystemWatcher raises them on a
      /// thread-pool thread, so ShortcutsCommands and the parameter arrays are replaced from a
      /// background thread while commands may be reading them.
      /// </summary>
      private void ShortcutFileCreated(Object sender, FileSystemEventArgs e)
      {
         this.ReadActionsFromShortcutFile();
      }

      private void ShortcutFileDeleted(Object sender, FileSystemEventArgs e)
      {
         this.ReadActionsFromShortcutFile();
      }

      /// <summary>
      /// Always allows loading; no version or platform check is made at this stage.
      /// </summary>
      public override Boolean CanLoad()
      {
         return true;
      }

      /// <summary>
      /// Order matters: the camera-raw window is shared with the application object, base loading
      /// runs, the shortcut watcher starts and reads once, Connect runs if the client is already
      /// up, and only then are the start and stop events subscribed. The cast assumes
      /// ClientApplication is a PhotoshopApplication; otherwise as yields null and the assignment
      /// throws NullReferenceException.
      /// </summary>
      public override void Load()
      {
         (this.ClientApplication as PhotoshopApplication).CameraRawWindow = this._cameraRawWindow;

         base.Load();

         var settingsPath = PhotoshopHelpers.GetSettingsDirectory(this.Version);
         if(Directory.Exists(settingsPath))
         {
            // Only Created and Deleted are subscribed on "Keyboard Shortcuts.psp", so the
            // shortcuts are re-read when that file appears or disappears.
            this.fw = new FileSystemWatcher(settingsPath, "Keyboard Shortcuts.psp");
            this.fw.Created += this.ShortcutFileCreated;
            this.fw.Deleted += this.ShortcutFileDeleted;
            this.fw.EnableRaisingEvents = true;
            // Reads once immediately, because the watcher only reports changes that happen after
            // it starts.
            this.ReadActionsFromShortcutFile();
         }

         // Connects at once when the client is already running; otherwise the first Connect comes
         // from OnApplicationStarted.
         if (this.ClientApplication.IsRunning())
         {
            this.Connect();
         }

         this.ClientApplication.ApplicationStarted += this.OnApplicationStarted;
         this.ClientApplication.ApplicationStopped += this.OnApplicationStopped;
      }

      /// <summary>
      /// Disposing the watcher stops further shortcut re-reads before Disconnect tears down the
      /// camera-raw window, the connection and the listener.
      /// </summary>
      public override void Unload()
      {
         base.Unload();
         this.fw?.Dispose();
         this.fw = null;
         this.Disconnect();
      }

      /// <summary>
      /// Supplies the parameter lists for the three parameterised actions. Any other name, or a
      /// list that has not been built yet, yields an empty array, never null.
      /// </summary>
      public override PluginActionParameter[] GetActionParameterValues(string actionName)
      {
         PluginActionParameter[] parameters = null;
         switch (actionName)
         {
            case "ShortcutCommands":
               parameters = this.ShortcutCommandParameters;
               break;
            case "ShortcutAdjustments":
               parameters = this.ShortcutAdjustentParameters;
               break;

            case "CameraRawAdjustments":
               parameters = this._cameraRawWindow.Parameters;
               break;
         }

         return parameters ?? new PluginActionParameter[0];
      }

      /// <summary>
      /// Reads commands and adjustments from Photoshop shortcut settings
      /// </summary>
      private void ReadActionsFromShortcutFile()
      {
         // Returns without reading when the CC version is installed, leaving the shortcut arrays
         // as they were, null if never set. This calls WhichVersionIsInstalled directly, the same
         // check the Version property makes.
         if(PhotoshopHelpers.WhichVersionIsInstalled() == PhotoshopHelpers.PhothoshopVersion.Adobe_Photoshop_CC)
         {
            return;
         }

         try
         {
            var knownActions = new List<PluginAction>(this.Actions);
            var items = new List<PluginModeLayoutItem>();
            var items2 = new List<PluginModeLayoutItem>();

            var shortcutReader = new PhotoshopShortcutReader();
            // Item1 of the result holds the commands and Item2 the adjustments; each becomes an
            // action array plus a parallel parameter array.
            var result = shortcutReader.ReadShortcutActions();
            this.ShortcutsCommands = result.Item1.ToArray();
            // Parameters keep the action's Name and DisplayName and are grouped as "shortcuts_"
            // plus GroupName, so a group named G becomes "shortcuts_G".
            this.ShortcutCommandParameters = this.ShortcutsCommands.Select(x => new PluginActionParameter(x.Name, x.DisplayName, "shortcuts_" + x.GroupName)).ToArray();

            this.ShortcutsAdjustments = result.Item2.ToArray();
            this.ShortcutAdjustentParameters = this.ShortcutsAdjustments.Select(x => new PluginActionParameter(x.Name, x.DisplayName, "shortcuts_" + x.GroupName)).ToArray();
         }
         catch (Exception ex)
         {
            // An error thrown before the assignments leaves the previous arrays in place; one
            // thrown while building the adjustments leaves the commands already replaced. Either
            // way only a warning is logged.
            Tracer.Warning("Error reading shortcut file", ex);
         }
      }

      /// <summary>
      /// Rebuilds Actions as every action without "action:" in its name plus the freshly parsed
      /// recorded actions, so a recorded action no longer reported drops out of Actions. Only names
      /// not seen in the previous Actions get a new layout item, so repeated refreshes add no
      /// duplicate items.
      /// </summary>
      private void UpdatePhotoshopActions(string actionRaw)
      {
         var knownActions = new List<PluginAction>(this.Actions.Where(a => !a.Name.Contains("action:")));
         var previousNames = new HashSet<String>(this.Actions.Where(a => a.Name.Contains("action:")).Select(a => a.Name));
         var items = new List<PluginModeLayoutItem>();

         var actionsRaw = RawPSActionsToActions(actionRaw); ;
         foreach (var item in actionsRaw)
         {
            // Parsed actions are appended after the kept ones, in the order RawPSActionsToActions
            // returned them.
            knownActions.Add(item);
            if (!previousNames.Contains(item.Name))
               items.Add(new PluginModeLayoutItem(item.Name, "", new DeviceControl[] { }, this._deviceControlsButtons));
         }

         this.Actions = knownActions.ToArray();

         // New layout items go to the first mode only, as button items with no default control and
         // _deviceControlsButtons as the allowed set; with no modes the items are dropped while
         // Actions still gains the entries.
         if(this.Modes.Length > 0)
            this.Modes[0].AddLayoutItems(DeviceControlType.button, items);

      }

      /// <summary>
      /// Parses a bracketed list of quoted "action:&lt;set&gt;:&lt;name&gt;" strings. Example:
      /// ["action:Set A:Step"] loses its brackets, splits into one item, loses its quotes, drops
      /// the 7-character prefix to "Set A:Step", finds the colon at index 5, and yields an action
      /// built from the full string "action:Set A:Step", the name "Step" and the group "Actions -
      /// Set A".
      /// </summary>
      private List<PluginAction> RawPSActionsToActions(string rawString)
      {
         char[] charsToTrim = { '[', ']' };
         // TrimStart and TrimEnd remove every leading and trailing bracket, not just one each.
         var rawCleanedString = rawString.TrimStart(charsToTrim).TrimEnd(charsToTrim);
         var actionsListRaw = rawCleanedString.SplitCsv(',');
         var newActions = new List<PluginAction>();
         char[] char2Trim = { '"' };
         // Quotes are trimmed only at the ends of each item; quotes inside an item stay.
         var actionsList = actionsListRaw.Select(c => c.TrimEnd(char2Trim).TrimStart(char2Trim)).ToList();

         foreach (var actionRaw in actionsList)
         {
            try
            {
               var prefixString = "action:";
               // The first seven characters are dropped without checking that they are "action:";
               // a shorter item makes Remove throw, and the catch skips just that item.
               var value = actionRaw.Remove(0, prefixString.Length);
               // An item with no colon after the prefix gives IndexOf -1, so the Remove below
               // throws; the catch logs it and skips that one item while the others still parse.
               var index = value.IndexOf(":", StringComparison.InvariantCulture);
               var group = "Actions - " + value.Remove(index, value.Length - index);
               // Everything after the first colon is the name, so further colons stay in it:
               // "S:a:b" gives group "Actions - S" and name "a:b".
               var name = value.Remove(0, index + 1);
               newActions.Add(new PluginAction(actionRaw, name, "", group));
            }
            catch (Exception ex)
            {
               Tracer.Trace($"Cannot read Photoshop action: {actionRaw}", ex);
            }
         }

         return newActions;
      }

      /// <summary>
      /// Wired to ApplicationStarted in Load, so every start of the client runs a full Connect.
      /// </summary>
      private void OnApplicationStarted(Object sender, EventArgs e)
      {
         this.Connect();
      }

      /// <summary>
      /// Each stop of the client tears down through Disconnect, the same method Unload calls.
      /// </summary>
      private void OnApplicationStopped(Object sender, EventArgs e)
      {
         this.Disconnect();
      }

      /// <summary>
      /// Fetches the raw action list and re-parses only when it differs from the last one, so an
      /// unchanged list leaves Actions and the layouts alone. On an exception actionsRaw keeps its
      /// old value, and the next call compares against the last list that was accepted.
      /// </summary>
      private void GetPhotoShopActions()
      {
         try
         {
            var newActions = this._photoshopConnection.GetPhotoShopActions();
            // EqualsNoCase means a list that differs only in letter case counts as unchanged and
            // is not re-parsed.
            if (!StringExtensions.EqualsNoCase(newActions, this.actionsRaw))
            {
               this.actionsRaw = newActions;
               this.UpdatePhotoshopActions(this.actionsRaw);
            }
         }
         catch (Exception ex)
         {
            Tracer.Trace("Cannot read Photoshop actions", ex);
         }
      }

      /// <summary>
      /// Runs on load when the client is up and on every client start. It hooks the camera-raw
      /// window to UpdateMode and sets the current mode, replaces the connection, fetches actions
      /// and layer data on a pool task so the caller returns at once, and, when listening is
      /// enabled, starts a task that binds an HTTP listener and serves layer-data posts until an
      /// exception ends it.
      /// </summary>
      private void Connect()
      {
         Tracer.Trace("Photoshop Camera Raw connect");
         // Opening or closing the camera-raw window switches between the "Camera Raw" and "Main"
         // modes through UpdateMode.
         this._cameraRawWindow.Opened += (s1, e1) => this.UpdateMode();
         this._cameraRawWindow.Closed += (s1, e1) => this.UpdateMode();
         this._cameraRawWindow.Init();
         // Applies the mode matching the window's state right after Init, without waiting for an
         // Opened or Closed event.
         this.UpdateMode();
         Tracer.Trace("Photoshop connect");
         // A new connection per Connect; the instance created in the constructor only serves calls
         // made before the first Connect.
         this._photoshopConnection = new PhotoshopConnection();
         Task.Run(() =>
         {
            this.GetPhotoShopActions();
            // _layerData takes whatever GetLayerData returns, replacing the constructor's empty
            // instance until a later listener post replaces it again.
            this._layerData = this._photoshopConnection.GetLayerData();
         });

         if (this._listeningEnabled)
         {
            // The listening loop below never returns on its own, so this task keeps its thread
            // busy until an exception, normally from Disconnect closing the listener, ends it.
            Task.Factory.StartNew(() =>
            {
               Tracer.Trace("Entering Photoshop listening thread");
               try
               {
                  while (true)
                  {
                     // Retries every 10 ms until a free port binds; there is no retry limit, so
                     // the task stays in this loop for as long as binding fails.
                     if (PhotoshopConnection.TryBindListenerOnFreePort(out this.httpListener, out this.httpListenerPort))
                     {
                        // Publishes the bound port in socket_node_post.port; a failed write is
                        // only logged and the listener still serves requests.
                        this.WriteHttpListenerPortToFile(this.httpListenerPort);
                        break;
                     }

                     Thread.Sleep(10);
                  }

                  while (true)
                  {
                     // Blocks until a request arrives. Closing the listener in Disconnect makes
                     // this call throw, and that exception is how the serving loop ends.
                     var context = this.httpListener.GetContext();
                     // Get the data from the HTTP stream
                     var body = context.Request.InputStream;
                     // The request's method, URL and headers are not examined; only the body is
                     // used.
                     using (var reader = new StreamReader(body, Encoding.UTF8))
                     {
                        var layerStateString = reader.ReadToEnd();
                        // Each body is read whole as UTF-8 JSON and replaces _layerData. Malformed
                        // JSON throws into the outer catch, which ends this loop and the thread.
                        this._layerData = JsonConvert.DeserializeObject<LayerData>(layerStateString);
                        Tracer.Trace($"Active layer type: {this._layerData.Type}, adjustmentType: {this._layerData.AdjustmentType}");
                     }

                     // Obtain a response object.
                     var response = context.Response;
                     // Construct a response.
                     var responseString = "LD Received Layer Data";
                     // Every request gets the same fixed UTF-8 reply text, whatever its body held.
                     var buffer = Encoding.UTF8.GetBytes(responseString);
                     // Get a response stream and write the response to it.
                     response.ContentLength64 = buffer.Length;
                     var output = response.OutputStream;
                     // ContentLength64 is set before the first write, because once writing starts
                     // the response headers go out and the length can no longer be changed.
                     output.Write(buffer, 0, buffer.Length);
                     // You must close the output stream.
                     output.Close();
                  }
               }
               catch (Exception ex)
               {
                  // Any exception ends serving: after this warning the thread exits and no further
                  // layer data arrives until the next Connect starts a new listener.
                  Tracer.Warning("Error in http listener", ex);
               }

               Tracer.Trace("Exiting Photoshop Listening thread");
            });
         }
      }

      /// <summary>
      /// Undoes Connect in order: camera-raw window, connection, listener, then the port file. Only
      /// the listener close is wrapped in a try block.
      /// </summary>
      private void Disconnect()
      {
         this._cameraRawWindow.Deinit();
         this._photoshopConnection.Disconnect();

         try
         {
            // Closing the listener also makes the blocked GetContext in the listening thread
            // throw, ending that thread; the field is null when no port was bound yet.
            this.httpListener?.Close();
         }
         catch (Exception e)
         {
            Tracer.Trace("Cannot stop Photoshop node plugin", e);
         }

         // Removes socket_node_post.port, so the file no longer names the port of a listener that
         // has just been closed.
         this.RemoveHttpListenerPortFile();
      }

      /// <summary>
      /// Picks "Camera Raw" while the window is open and "Main" otherwise, and switches only when
      /// that name differs from the current sub-mode's name; a null CurrentSubMode always counts as
      /// different.
      /// </summary>
      private void UpdateMode()
      {
         var modeName = this._cameraRawWindow.IsOpen ? "Camera Raw" : "Main";
         if (modeName != this.CurrentSubMode?.Name)
         {
            var mode = this.GetMode(modeName);
            this.OnModeChanged(mode); // We will lose the sub-mode handling here
         }
      }

      private void UpdateSubMode(String newToolName)
      {
         var toolName = newToolName.FirstCharToUpper();

         // Select sub-mode based on the current tool
         var mode = this.Modes[0].GetSubModes().ByName(toolName) ?? this.Modes[0].GetSubModes().ByName("Default");
         if (mode?.IsSameAs(this.CurrentSubMode) ?? true)
         {
            return;
         }

         this.OnModeChanged(this.CurrentMode, mode);
      }

      /// <summary>
      /// Press action for the dial's current role, reached only through the ResetControlDial
      /// command in RunCommand.
      /// </summary>
      private void HandleControlDialPress()
      {
         switch (this._controlDialState)
         {
            case ControlDialState.zoom:
               // Sends the same layer_zoomtofit message as the LayerZoomToFit command.
               this._photoshopConnection.PutMessage("layer_zoomtofit", "");
               break;
            case ControlDialState.blendingModeLayer:
               // The layer blend state sends the string "0" on changeBlendMode, the message
               // NextBlendMode sends "+1" on.
               this._photoshopConnection.PutStringMessage("changeBlendMode", "0");
               break;
            case ControlDialState.blendingModeBrush:
               // The brush blend state sends a zero delta on brush_mode.
               this._photoshopConnection.PutDeltaMessage("brush_mode", 0);
               break;
            // Pressing in the arrows or active-layer state does nothing.
            case ControlDialState.arrows:
            case ControlDialState.layerUpDown:
               break;
         }
      }

      /// <summary>
      /// Every command first activates the client so keystrokes and messages reach it. Names
      /// containing "action:" run a recorded action; all others go through the switch, where
      /// unknown names are only traced.
      /// </summary>
      public override void RunCommand(String commandName, String parameter)
      {
         // Photoshop window activation
         this.ClientApplication.Activate();

         // Contains, not StartsWith: any name with "action:" anywhere in it is sent whole as the
         // actions_execute payload, in the form RawPSActionsToActions built it.
         if (commandName.Contains("action:"))
         {
            this._photoshopConnection.PutStringMessage("actions_execute", commandName);
         }
         else
         switch (commandName)
         {
            // The Reset* brush commands send one reset_brush_setting message named after the
            // property, the same property names ApplyAdjustment passes to ModifyBrush.
            case "ResetBrushSize":
               this._photoshopConnection.PutStringMessage("reset_brush_setting", "diameter");
               break;

            case "ResetBrushMode":
               this._photoshopConnection.PutStringMessage("reset_brush_setting", "mode");
               break;

            case "ResetBrushOpacity":
               this._photoshopConnection.PutStringMessage("reset_brush_setting", "opacity");
               break;

            case "ResetBrushFlow":
               this._photoshopConnection.PutStringMessage("reset_brush_setting", "flow");
               break;

            case "ResetBrushSmooth":
               this._photoshopConnection.PutStringMessage("reset_brush_setting", "smooth");
               break;

            case "ResetBrushPressure":
               this._photoshopConnection.PutStringMessage("reset_brush_setting", "pressure");
               break;

            case "ResetRoundBrushHardness":
               this._photoshopConnection.PutStringMessage("reset_brush_setting", "hardness");
               break;

            case "ResetRoundBrushAngle":
               this._photoshopConnection.PutStringMessage("reset_brush_setting", "angle");
               break;

            case "ResetRoundBrushRoundness":
               this._photoshopConnection.PutStringMessage("reset_brush_setting", "roundness");
               break;

            case "ResetRoundBrushSpacing":
               this._photoshopConnection.PutStringMessage("reset_brush_setting", "spacing");
               break;

            case "LayerMergeDown":
               this._photoshopConnection.PutMessage("layers_merge_down", "");
               break;

            case "LayerDuplicate":
               this._photoshopConnection.PutMessage("layer_duplicate", "");
               break;

            // Sent as a Delete keystroke rather than as a connection message.
            case "Delete":
               this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Delete);
               break;

            // The CD* commands only change _controlDialState; nothing is sent until the dial turns
            // or ResetControlDial runs.
            case "CDZoom":
               this._controlDialState = ControlDialState.zoom;
               break;

            case "CDArrowsLeftRight":
               this._controlDialState = ControlDialState.arrows;
               break;

            case "CDBlendingModeLayer":
               this._controlDialState = ControlDialState.blendingModeLayer;
               break;

            case "CDBlendingModeBrush":
               this._controlDialState = ControlDialState.blendingModeBrush;
               break;

            case "CDActiveLayer":
               this._controlDialState = ControlDialState.layerUpDown;
               break;

            // Runs the press action for whichever role the dial holds at this moment.
            case "ResetControlDial":
               this.HandleControlDialPress();
               break;

            case "CopyMergeVisible":
               this._photoshopConnection.PutMessage("copy_merge_visible", "");
               break;

            case "CopyMerged":
               this._photoshopConnection.PutMessage("copy_merged", "");
               break;

            // ResetGaussianBlur, ResetBoxBlur and ResetHighPass send the same smartfilter_create
            // messages as SmartFilterGaussianBlur, SmartFilterBoxBlur and SmartFilterHighPass.
            case "ResetGaussianBlur":
               this._photoshopConnection.PutStringMessage("smartfilter_create", "gaussianBlur");
               break;

            case "ResetBoxBlur":
               this._photoshopConnection.PutStringMessage("smartfilter_create", "boxBlur");
               break;

            case "ResetHighPass":
               this._photoshopConnection.PutStringMessage("smartfilter_create", "highPass");
               break;
            case "ShortcutCommands":
               // Finds the shortcut whose Name equals the action parameter; if none matches, the
               // ?. passes null on to SendKeyboardShortcut.
               var shortcutCommand = this.ShortcutsCommands.FirstOrDefault(s => s.Name == parameter);
               this.ClientApplication.SendKeyboardShortcut(shortcutCommand?.KeyboardShortcut.KeyboardKey1);
               break;
            case "ShortcutAdjustments":
               // Same lookup as for commands, but in the adjustment shortcuts.
               var shortcutAdjustment = this.ShortcutsAdjustments.FirstOrDefault(s => s.Name == parameter); 
               this.ClientApplication.SendKeyboardShortcut(shortcutAdjustment?.KeyboardShortcut.KeyboardKey1);
               break;

            // Each arrow command sends one key; the dial's arrows state and the ArrowUpDown and
            // ArrowLeftRight adjustments send the same keys chosen by the sign of diff.
            case "ArrowUp":
               this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Up);
               break;

            case "ArrowDown":
               this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Down);
               break;

            case "ArrowLeft":
               this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Left);
               break;

            case "ArrowRight":
               this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Right);
               break;

            // The colour commands pair a target, backcolor_set or forecolor_set, with one of eight
            // colour names.
            case "BackColorRed":
               this._photoshopConnection.PutStringMessage("backcolor_set", "red");
               break;

            case "ForeColorRed":
               this._photoshopConnection.PutStringMessage("forecolor_set", "red");
               break;

            case "BackColorOrange":
               this._photoshopConnection.PutStringMessage("backcolor_set", "orange");
               break;

            case "ForeColorOrange":
               this._photoshopConnection.PutStringMessage("forecolor_set", "orange");
               break;

            case "BackColorYellow":
               this._photoshopConnection.PutStringMessage("backcolor_set", "yellow");
               break;

            case "ForeColorYellow":
               this._photoshopConnection.PutStringMessage("forecolor_set", "yellow");
               break;

            case "BackColorGreen":
               this._photoshopConnection.PutStringMessage("backcolor_set", "green");
               break;

            case "ForeColorGreen":
               this._photoshopConnection.PutStringMessage("forecolor_set", "green");
               break;

            case "BackColorAqua":
               this._photoshopConnection.PutStringMessage("backcolor_set", "aqua");
               break;

            case "ForeColorAqua":
               this._photoshopConnection.PutStringMessage("forecolor_set", "aqua");
               break;

            case "BackColorBlue":
               this._photoshopConnection.PutStringMessage("backcolor_set", "blue");
               break;

            case "ForeColorBlue":
               this._photoshopConnection.PutStringMessage("forecolor_set", "blue");
               break;

            case "BackColorPurple":
               this._photoshopConnection.PutStringMessage("backcolor_set", "purple");
               break;

            case "ForeColorPurple":
               this._photoshopConnection.PutStringMessage("forecolor_set", "purple");
               break;

            case "BackColorMagenta":
               this._photoshopConnection.PutStringMessage("backcolor_set", "magenta");
               break;

            case "ForeColorMagenta":
               this._photoshopConnection.PutStringMessage("forecolor_set", "magenta");
               break;

            // fill takes "1" for the foreground colour and "0" for the background colour.
            case "FillForeground":
               this._photoshopConnection.PutStringMessage("fill", "1");
               break;

            case "FillBackground":
               this._photoshopConnection.PutStringMessage("fill", "0");
               break;

            case "Undo":
               this._photoshopConnection.PutStringMessage("historystate", "+1");
               break;

            case "Redo":
               this._photoshopConnection.PutStringMessage("historystate", "-1");
               break;

            // Copy, Paste and ExportAs are sent as keyboard shortcuts with ModifierKey.Command,
            // unlike CopyMerged and CopyMergeVisible, which are connection messages.
            case "Copy":
               this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.C, ModifierKey.Command);
               break;

            case "Paste":
               this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.V, ModifierKey.Command);
               break;

            case "ExportAs":
               this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.W, ModifierKey.Command | ModifierKey.Shift | ModifierKey.Alt);
               break;

            // Steps the layer blend mode by one; the dial's blend states and the ChangeBlendMode
            // adjustment send signed deltas instead.
            case "NextBlendMode":
               this._photoshopConnection.PutStringMessage("changeBlendMode", "+1");
               break;

            // activelayer takes "+1" and "-1" as strings here, while the ActiveLayer adjustment
            // and the dial's active-layer state send diff through PutDeltaMessage.
            case "LayerMoveSelectionUp":
               this._photoshopConnection.PutStringMessage("activelayer", "+1");
               break;

            case "LayerMoveSelectionDown":
               this._photoshopConnection.PutStringMessage("activelayer", "-1");
               break;

            case "LayerCreate":
               this._photoshopConnection.PutMessage("layer_create", "");
               break;

            case "LayerIsolate":
               this._photoshopConnection.PutMessage("layer_isolate", "");
               break;

            case "LayerMoveUp":
               this._photoshopConnection.PutStringMessage("layer_move", "+1");
               break;

            case "LayerMoveDown":
               this._photoshopConnection.PutStringMessage("layer_move", "-1");
               break;

            case "LayerMaskRevealAllCreate":
               this._photoshopConnection.PutStringMessage("layermask_create", "revealAll");
               break;

            case "LayerMaskHideAllCreate":
               this._photoshopConnection.PutStringMessage("layermask_create", "hideAll");
               break;

            case "LayerMaskToggle":
               this._photoshopConnection.PutMessage("layermask_toggle", "");
               break;

            case "LayerVisibility":
               this._photoshopConnection.PutStringMessage("layervisible", "+");
               break;

            // Each adjustment-layer kind is sent as the payload; ApplyAdjustment later edits such
            // a layer according to the AdjustmentType reported in _layerData.
            case "AdjustmentLayerCurvesCreate":
               this._photoshopConnection.PutStringMessage("adjustmentlayer_create", "curves");
               break;

            case "AdjustmentLayerExposureCreate":
               this._photoshopConnection.PutStringMessage("adjustmentlayer_create", "exposure");
               break;

            case "AdjustmentLayerHueSatCreate":
               this._photoshopConnection.PutStringMessage("adjustmentlayer_create", "hueSaturation");
               break;

            case "AdjustmentLayerLevelsCreate":
               this._photoshopConnection.PutStringMessage("adjustmentlayer_create", "levels");
               break;

            case "AdjustmentLayerSelectiveColorCreate":
               this._photoshopConnection.PutStringMessage("adjustmentlayer_create", "selectiveColor");
               break;

            case "AdjustmentLayerPosterizeCreate":
               this._photoshopConnection.PutStringMessage("adjustmentlayer_create", "posterize");
               break;

            case "AdjustmentLayerThresholdCreate":
               this._photoshopConnection.PutStringMessage("adjustmentlayer_create", "threshold");
               break;

            case "AdjustmentLayerVibranceCreate":
               this._photoshopConnection.PutStringMessage("adjustmentlayer_create", "vibrance");
               break;

            case "AdjustmentLayerColorLookupCreate":
               this._photoshopConnection.PutStringMessage("adjustmentlayer_create", "colorLookup");
               break;

            case "AdjustmentLayerInvertCreate":
               this._photoshopConnection.PutStringMessage("adjustmentlayer_create", "invert");
               break;

            case "AdjustmentLayerBrightnessCreate":
               this._photoshopConnection.PutStringMessage("adjustmentlayer_create", "brightness");
               break;

            case "AdjustmentLayerColorBalanceCreate":
               this._photoshopConnection.PutStringMessage("adjustmentlayer_create", "colorBalance");
               break;

            case "AdjustmentLayerBlackWhiteCreate":
               this._photoshopConnection.PutStringMessage("adjustmentlayer_create", "blackWhite");
               break;

            case "AdjustmentLayerPhotoFilterCreate":
               this._photoshopConnection.PutStringMessage("adjustmentlayer_create", "photoFilter");
               break;

            case "AdjustmentLayerChannelMixerCreate":
               this._photoshopConnection.PutStringMessage("adjustmentlayer_create", "channelMixer");
               break;

            case "AdjustmentLayerGradientMapCreate":
               this._photoshopConnection.PutStringMessage("adjustmentlayer_create", "gradientMap");
               break;

            case "LayerClippingMaskToggle":
               this._photoshopConnection.PutStringMessage("layerclippingmask", "+1");
               break;

            case "SelectedLayersCopyMerge":
               this._photoshopConnection.PutMessage("selectedlayers_copymerged", "");
               break;

            case "SelectedLayersGroup":
               this._photoshopConnection.PutMessage("selectedlayers_group", "");
               break;

            case "SmartObjectToggle":
               this._photoshopConnection.PutMessage("smartobject_toggle", "");
               break;

            case "MergeVisibleLayers":
               this._photoshopConnection.PutMessage("visiblelayers_merge", "");
               break;

            case "SmartFilterAverage":
               this._photoshopConnection.PutStringMessage("smartfilter_create", "average");
               break;

            case "SmartFilterBlur":
               this._photoshopConnection.PutStringMessage("smartfilter_create", "blur");
               break;

            case "SmartFilterGaussianBlur":
               this._photoshopConnection.PutStringMessage("smartfilter_create", "gaussianBlur");
               break;

            case "SmartFilterBoxBlur":
               this._photoshopConnection.PutStringMessage("smartfilter_create", "boxBlur");
               break;

            case "SmartFilterHighPass":
               this._photoshopConnection.PutStringMessage("smartfilter_create", "highPass");
               break;

            case "SmartFilterBlurMode":
               this._photoshopConnection.PutStringMessage("smartfilter_create", "blurMore");
               break;

            case "SmartFilterClouds":
               this._photoshopConnection.PutStringMessage("smartfilter_create", "clouds");
               break;

            case "SmartFilterDespeckle":
               this._photoshopConnection.PutStringMessage("smartfilter_create", "despeckle");
               break;

            case "SmartFilterSharpen":
               this._photoshopConnection.PutStringMessage("smartfilter_create", "sharpen");
               break;

            case "SmartFilterSharpenEdges":
               this._photoshopConnection.PutStringMessage("smartfilter_create", "sharpenEdges");
               break;

            case "SmartFilterSharpenMore":
               this._photoshopConnection.PutStringMessage("smartfilter_create", "sharpenMore");
               break;

            // Handled by PhotoshopConnection.SwitchBeforeAfter directly rather than by a named
            // message.
            case "SwitchBeforeAfter":
               this._photoshopConnection.SwitchBeforeAfter();
               break;

            case "ToggleCurrentPrevTool":
               this._photoshopConnection.PutMessage("toggle_current_prev_tool", "");
               break;

            case "LayerZoomToFit":
               this._photoshopConnection.PutMessage("layer_zoomtofit", "");
               break;

            // Reuses the layerfill and layeropacity names that ApplyAdjustment sends as deltas,
            // here with the absolute text "100".
            case "LayerFillTo100":
               this._photoshopConnection.PutMessage("layerfill", "100");
               break;

            case "LayerOpacityTo100":
               this._photoshopConnection.PutMessage("layeropacity", "100");
               break;

            case "ResetColors":
               this._photoshopConnection.PutMessage("reset_backfore_color", "");
               break;

            case "Activate3DMaterialDropTool":
            case "ActivateAddKnotTool":
            case "ActivateArtBrushTool":
            case "ActivateBackgroundEraserTool":
            case "ActivateBlurTool":
            case "ActivateBucketTool":
            case "ActivateBurnInTool":
            case "ActivateCloneStampTool":
            case "ActivateColorReplacementBrushTool":
            case "ActivateColorSamplerTool":
            case "ActivateConvertKnotTool":
            case "ActivateCountTool":
            case "ActivateCropTool":
            case "ActivateCustomShapeTool":
            case "ActivateDeleteKnotTool":
            case "ActivateDirectSelectTool":
            case "ActivateDodgeTool":
            case "ActivateEllipseTool":
            case "ActivateEraserTool":
            case "ActivateEyedropperTool":
            case "ActivateFreeformPenTool":
            case "ActivateGradientTool":
            case "ActivateHandTool":
            case "ActivateHistoryBrushTool":
            case "ActivateLassoTool":
            case "ActivateLineTool":
            case "ActivateMagicEraserTool":
            case "ActivateMagicStampTool":
            case "ActivateMagicWandTool":
            case "ActivateMagneticLassoTool":
            case "ActivateMarqueeRectTool":
            case "ActivateMarqueeEllipTool":
            case "ActivateMoveTool":
            case "ActivatePaintbrushTool":
            case "ActivatePatchSelection":
            case "ActivatePathComponentSelectTool":
            case "ActivatePatternStampTool":
            case "ActivatePencilTool":
            case "ActivatePenTool":
            case "ActivatePolygonTool":
            case "ActivatePolySelTool":
            case "ActivateQuickSelectTool":
            case "ActivateRecomposeSelection":
            case "ActivateRedEyeTool":
            case "ActivateRotateTool":
            case "ActivateRoundedRectangleTool":
            case "ActivateSaturationTool":
            case "ActivateSharpenTool":
            case "ActivateSmudgeTool":
            case "ActivateSpotHealingBrushTool":
            case "ActivateTextAnnotTool":
            case "ActivateTypeCreateMaskTool":
            case "ActivateTypeCreateOrEditTool":
            case "ActivateTypeVerticalCreateMaskTool":
            case "ActivateTypeVerticalCreateOrEditTool":
            case "ActivateWetBrushTool":
            case "ActivateZoomTool":
               // Strips the 8-character "Activate" prefix and lowercases the first letter:
               // "ActivateCropTool" becomes "CropTool" and then "cropTool". A new tool needs only
               // a case label above when its tool name follows this pattern.
               this._photoshopConnection.SetActiveTool(commandName.Substring(8).FirstCharToLower());
               break;

            case "FreeTransform":
               this._photoshopConnection.PutMessage("activate_free_transform", "");
               break;

            case "ResetCameraRawAdjustments":
               // The action parameter is handed to the camera-raw window unchanged.
               this._cameraRawWindow.RunCommand(parameter);
               break;

            default:
               // Unknown names are traced and otherwise ignored; no exception reaches the caller.
               Tracer.Trace("Unknown command '" + commandName + "'");
               break;
         }
      }

      /// <summary>
      /// Dial deltas are passed through unchanged for zoom, active layer and both blend modes. In
      /// arrows state only the sign counts: one key per event, so diff -3 sends a single Left.
      /// ArrowLeftRight in ApplyAdjustment maps the sign the same way.
      /// </summary>
      private void HandleControlDialAdjustment(Int32 diff)
      {
         switch (this._controlDialState)
         {
            case ControlDialState.zoom:
               this._photoshopConnection.PutDeltaMessage("zoom", diff);
               break;
            // diff 0 counts as positive here, so a zero turn sends Right.
            case ControlDialState.arrows:
               if (diff < 0)
                  this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Left);
               else
                  this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Right);
               break;
            case ControlDialState.layerUpDown:
               this._photoshopConnection.PutDeltaMessage("activelayer", diff);
               break;
            case ControlDialState.blendingModeLayer:
               this._photoshopConnection.PutDeltaMessage("changeBlendMode", diff);
               break;
            case ControlDialState.blendingModeBrush:
               this._photoshopConnection.PutDeltaMessage("brush_mode", diff);
               break;
         }
      }

      /// <summary>
      /// Dispatches a turn by name, passing diff unchanged, scaled, or as a key direction. The
      /// Adjustment* and SatScroll* names act only on an active adjustment layer and leave the
      /// whole method early when _layerData is null, not an adjustment layer, or has no
      /// AdjustmentType; an AdjustmentType without a case of its own sends nothing.
      /// </summary>
      public override void ApplyAdjustment(String adjustmentName, String parameter, Int32 diff)
      {
         // Photoshop window activation
         this.ClientApplication.Activate();

         // Scale for exposure amounts and one brightness case: diff 5 gives 0.1 and diff -3 gives
         // -0.06.
         var multiplier0_1 = 0.02;

         // Logs the layer type and adjustment type that this turn will be judged by.
         if (_layerData != null)
            Tracer.Trace($"Apply adjustment: {adjustmentName}, layerType: {_layerData?.Type}, adjustmentType: {_layerData?.AdjustmentType}");
         else
            Tracer.Trace($"Apply adjustment: {adjustmentName}, layerData: null");



         switch (adjustmentName)
         {
            // What the dial does depends on _controlDialState, set earlier by the CD* commands.
            case "ControlDial":
               this.HandleControlDialAdjustment(diff);
               break;

            case "GaussianBlur":
               // Blur radii take diff unscaled: diff 4 sends radius 4, formatted by
               // FormatJSONDouble, with the blur kind in blurType.
               this._photoshopConnection.PutJSONMessage("smartfilter_mod_blurs", new { radius = PhotoshopHelpers.FormatJSONDouble(diff), blurType = "gaussianBlur" });
               break;

            case "BoxBlur":
               this._photoshopConnection.PutJSONMessage("smartfilter_mod_blurs", new { radius = PhotoshopHelpers.FormatJSONDouble(diff), blurType = "boxBlur" });
               break;

            case "HighPass":
               this._photoshopConnection.PutJSONMessage("smartfilter_mod_blurs", new { radius = PhotoshopHelpers.FormatJSONDouble(diff), blurType = "highPass" });
               break;

            case "ArrowUpDown":
               // A negative diff sends Down here. The control dial's arrows state sends Left and
               // Right instead.
               if (diff < 0)
                  this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Down);
               else
                  this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Up);
               break;

            case "ArrowLeftRight":
               // diff 0 counts as positive and sends Right, as diff 0 sends Up in ArrowUpDown.
               if (diff < 0)
                  this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Left);
               else
                  this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Right);
               break;

            case "AdjustmentExposure":
               // Every Adjustment* and SatScroll* case repeats this gate with return, not break,
               // so nothing else in the method runs when _layerData is null or describes a
               // non-adjustment layer; a missing AdjustmentType below ends the method the same
               // way.
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               // type is declared in this switch section; all sections of a switch share one
               // scope, so later cases assign it without redeclaring, and this declaration must
               // stay ahead of them if cases are reordered.
               var type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               switch (type.Value)
               {
                  case AdjustmentLayerType.brightnessEvent:
                     // Brightness uses the 0.02 scale here, diff 5 giving 0.1, but takes raw diff
                     // under SatScroll1.
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_brightnessContrast", new { diff = PhotoshopHelpers.FormatJSONDouble(diff * multiplier0_1), type = "brightness" });
                     break;

                  case AdjustmentLayerType.exposure:
                     // Sent as a CEP script with the other two fields zero: diff 5 gives exposure
                     // 0.1, offset 0 and gamma 0.
                     this.SendCepScript("ModifyAdjustmentExposure({ exposure: " + PhotoshopHelpers.FormatJSONDouble(diff * multiplier0_1) + ", offset: 0, gamma: 0 })");
                     break;

                  case AdjustmentLayerType.hueSaturation:
                     this.SendCepScript("ModifyAdjustmentHueSat({ hue: 0, saturation: 0, lightness: " + PhotoshopHelpers.FormatJSONDouble(diff) + " })");
                     break;

                  // Levels, curves and vibrance are matched here but send nothing for this
                  // control.
                  case AdjustmentLayerType.levels:
                  case AdjustmentLayerType.curves:
                  case AdjustmentLayerType.vibrance:
                     break;

                  case AdjustmentLayerType.colorBalance:
                     // Colour balance passes diff unscaled with a tonality and axis pair that
                     // differs from control to control; here it is shadowLevels with yellowBlue.
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "shadowLevels", axix = "yellowBlue" });
                     break;
               }
               break;

            case "AdjustmentContrast":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               switch (type.Value)
               {
                  case AdjustmentLayerType.exposure:
                     // Gamma is scaled by -0.01, so the sign flips: diff 5 gives gamma -0.05.
                     this.SendCepScript("ModifyAdjustmentExposure({ exposure: 0, offset: 0, gamma: " + PhotoshopHelpers.FormatJSONDouble(diff * -0.01) + "})");
                     break;

                  case AdjustmentLayerType.brightnessEvent:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_brightnessContrast", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), type = "contrast" });
                     break;

                  case AdjustmentLayerType.levels:
                     // Levels gamma uses the same -0.01 scale: diff -10 gives 0.1.
                     this.SendCepScript("ModifyAdjustmentLevels({ inBlack:0,inWhite:0,gamma:" + PhotoshopHelpers.FormatJSONDouble(diff * -0.01) + ",outBlack:0,outWhite:0})");
                     break;

                  // These types are matched but send nothing for contrast.
                  case AdjustmentLayerType.curves:
                  case AdjustmentLayerType.vibrance:
                  case AdjustmentLayerType.hueSaturation:
                     break;

                  case AdjustmentLayerType.colorBalance:
                     // Contrast on colour balance moves shadowLevels on cyanRed.
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "shadowLevels", axix = "cyanRed" });
                     break;
               }
               break;

            case "AdjustmentClarity":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               // Only colour balance responds to clarity, on shadowLevels and magentaGreen; every
               // other kind falls through and sends nothing.
               switch (type.Value)
               {
                  case AdjustmentLayerType.colorBalance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "shadowLevels", axix = "magentaGreen" });
                     break;
               }
               break;

            case "AdjustmentBlacks":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               switch (type.Value)
               {
                  case AdjustmentLayerType.levels:
                     // Only one Levels field carries diff and the rest are sent as 0: diff 12
                     // gives inBlack 12.
                     this.SendCepScript("ModifyAdjustmentLevels({ inBlack:" + PhotoshopHelpers.FormatJSONDouble(diff) + ",inWhite:0,gamma:0,outBlack:0,outWhite:0})");
                     break;

                  case AdjustmentLayerType.exposure:
                     // The exposure offset uses the finest scale, 0.001: diff 5 gives 0.005, a
                     // tenth of the 0.05 that SatScroll2 sends for the same field.
                     this.SendCepScript("ModifyAdjustmentExposure({ exposure: 0, offset: " + PhotoshopHelpers.FormatJSONDouble(diff * 0.001) + ", gamma: 0})");
                     break;
               }
               break;

            case "AdjustmentShadows":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               // Only colour balance responds, on midtoneLevels and cyanRed.
               switch (type.Value)
               {
                  case AdjustmentLayerType.colorBalance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "midtoneLevels", axix = "cyanRed" });
                     break;
               }
               break;

            case "AdjustmentBlacksFn":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               switch (type.Value)
               {
                  case AdjustmentLayerType.levels:
                     // The Fn variant moves the output black point where AdjustmentBlacks moves
                     // the input black point.
                     this.SendCepScript("ModifyAdjustmentLevels({ inBlack:0,inWhite:0,gamma:0,outBlack:" + PhotoshopHelpers.FormatJSONDouble(diff) + ",outWhite:0})");
                     break;
               }
               break;

            case "AdjustmentWhites":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               // Levels moves the input white point; colour balance moves midtoneLevels on
               // yellowBlue.
               switch (type.Value)
               {
                  case AdjustmentLayerType.levels:
                     this.SendCepScript("ModifyAdjustmentLevels({ inBlack:0,inWhite:" + PhotoshopHelpers.FormatJSONDouble(diff) + ",gamma:0,outBlack:0,outWhite:0})");
                     break;

                  case AdjustmentLayerType.colorBalance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "midtoneLevels", axix = "yellowBlue" });
                     break;
               }
               break;

            case "AdjustmentHighlights":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               switch (type.Value)
               {
                  case AdjustmentLayerType.colorBalance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "midtoneLevels", axix = "magentaGreen" });
                     break;
               }
               break;

            case "AdjustmentWhitesFn":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               switch (type.Value)
               {
                  case AdjustmentLayerType.levels:
                     // The Fn variant moves the output white point where AdjustmentWhites moves
                     // the input white point.
                     this.SendCepScript("ModifyAdjustmentLevels({ inBlack:0,inWhite:0,gamma:0,outBlack:0,outWhite:" + PhotoshopHelpers.FormatJSONDouble(diff) + "})");
                     break;
               }
               break;

            case "AdjustmentSaturation":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               switch (type.Value)
               {
                  // unknown is handled as vibrance, so a layer whose adjustment kind is reported
                  // as unknown still receives the vibrance message.
                  case AdjustmentLayerType.unknown:
                  case AdjustmentLayerType.vibrance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_vibrance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), type = "saturation" });
                     break;

                  case AdjustmentLayerType.hueSaturation:
                     // On a hue/saturation layer saturation is sent as a CEP script with hue and
                     // lightness zero.
                     this.SendCepScript("ModifyAdjustmentHueSat({ hue: 0, saturation: " + PhotoshopHelpers.FormatJSONDouble(diff) + ", lightness: 0 })");
                     break;

                  case AdjustmentLayerType.colorBalance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "highlightLevels", axix = "yellowBlue" });
                     break;
               }
               break;

            case "AdjustmentVibrance":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               switch (type.Value)
               {
                  case AdjustmentLayerType.unknown:
                  case AdjustmentLayerType.vibrance:
                     // Same vibrance message as for saturation, with type "vibrance" instead.
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_vibrance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), type = "vibrance" });
                     break;

                  case AdjustmentLayerType.colorBalance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "shadowLevels", axix = "cyanRed" });
                     break;
               }
               break;

            case "AdjustmentTemperature":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               // Temperature and Tint send the same hue change on a hue/saturation layer and
               // differ only on colour balance: cyanRed here and magentaGreen for Tint, both on
               // highlightLevels.
               switch (type.Value)
               {
                  case AdjustmentLayerType.hueSaturation:
                     this.SendCepScript("ModifyAdjustmentHueSat({ hue: " + PhotoshopHelpers.FormatJSONDouble(diff) + ", saturation: 0, lightness: 0 })");
                     break;

                  case AdjustmentLayerType.colorBalance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "highlightLevels", axix = "cyanRed" });
                     break;
               }
               break;

            case "AdjustmentTint":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;
               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;
               switch (type.Value)
               {
                  case AdjustmentLayerType.hueSaturation:
                     this.SendCepScript("ModifyAdjustmentHueSat({ hue: " + PhotoshopHelpers.FormatJSONDouble(diff) + ", saturation: 0, lightness: 0 })");
                     break;

                  case AdjustmentLayerType.colorBalance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "highlightLevels", axix = "magentaGreen" });
                     break;
               }
               break;

            case "SatScroll1":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               // On black-and-white layers SatScroll1, 3, 4, 5, 6 and 8 select the red, yellow,
               // green, cyan, blue and magenta channels; the other kinds map each slot to a field
               // that fits the layer.
               switch (type.Value)
               {
                  case AdjustmentLayerType.brightnessEvent:
                     // Brightness takes raw diff here, unlike AdjustmentExposure, which scales it
                     // by 0.02.
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_brightnessContrast", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), type = "brightness" });
                     break;

                  case AdjustmentLayerType.levels:
                     this.SendCepScript("ModifyAdjustmentLevels({ inBlack:" + PhotoshopHelpers.FormatJSONDouble(diff) + ",inWhite:0,gamma:0,outBlack:0,outWhite:0})");
                     break;

                  case AdjustmentLayerType.exposure:
                     // Uses the same 0.02 exposure scale as AdjustmentExposure.
                     this.SendCepScript("ModifyAdjustmentExposure({ exposure: " + PhotoshopHelpers.FormatJSONDouble(diff * multiplier0_1) + ", offset: 0, gamma: 0})");
                     break;

                  case AdjustmentLayerType.curves:
                     break;

                  case AdjustmentLayerType.unknown:
                  case AdjustmentLayerType.vibrance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_vibrance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), type = "vibrance" });
                     break;

                  case AdjustmentLayerType.hueSaturation:
                     this.SendCepScript("ModifyAdjustmentHueSat({ hue: " + PhotoshopHelpers.FormatJSONDouble(diff) + ", saturation: 0, lightness: 0 })");
                     break;

                  case AdjustmentLayerType.colorBalance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "shadowLevels", axix = "cyanRed" });
                     break;

                  case AdjustmentLayerType.blackAndWhite:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_blackWhite", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), type = "red" });
                     break;
               }
               break;

            case "SatScroll2":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               switch (type.Value)
               {
                  case AdjustmentLayerType.brightnessEvent:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_brightnessContrast", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), type = "contrast" });
                     break;

                  case AdjustmentLayerType.levels:
                     // Levels gamma with the -0.01 scale and flipped sign, as in
                     // AdjustmentContrast.
                     this.SendCepScript("ModifyAdjustmentLevels({ inBlack:0,inWhite:0,gamma:" + PhotoshopHelpers.FormatJSONDouble(diff * -0.01) + ",outBlack:0,outWhite:0})");
                     break;

                  case AdjustmentLayerType.exposure:
                     // The exposure offset uses a 0.01 scale here: diff 5 gives 0.05.
                     this.SendCepScript("ModifyAdjustmentExposure({ exposure: 0, offset: " + PhotoshopHelpers.FormatJSONDouble(diff * 0.01) + ", gamma: 0 })");
                     break;

                  case AdjustmentLayerType.curves:
                     break;

                  case AdjustmentLayerType.unknown:
                  case AdjustmentLayerType.vibrance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_vibrance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), type = "saturation" });
                     break;

                  case AdjustmentLayerType.hueSaturation:
                     // Saturation on a hue/saturation layer goes through a JSON message here,
                     // while AdjustmentSaturation sends it as a CEP script.
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_hueSat", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), type = "saturation" });
                     break;

                  case AdjustmentLayerType.colorBalance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "shadowLevels", axix = "magentaGreen" });
                     break;
               }
               break;

            case "SatScroll3":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               switch (type.Value)
               {
                  case AdjustmentLayerType.exposure:
                     // Exposure gamma with the -0.01 scale, matching AdjustmentContrast on the
                     // same layer kind.
                     this.SendCepScript("ModifyAdjustmentExposure({ exposure: 0, offset: 0, gamma: " + PhotoshopHelpers.FormatJSONDouble(diff * -0.01) + "})");
                     break;

                  case AdjustmentLayerType.levels:
                     // Levels input white point, the field AdjustmentWhites also moves.
                     this.SendCepScript("ModifyAdjustmentLevels({ inBlack:0,inWhite:" + PhotoshopHelpers.FormatJSONDouble(diff) + ",gamma:0,outBlack:0,outWhite:0})");
                     break;

                  case AdjustmentLayerType.curves:
                  case AdjustmentLayerType.vibrance:
                     break;

                  case AdjustmentLayerType.hueSaturation:
                     this.SendCepScript("ModifyAdjustmentHueSat({ hue: 0, saturation: 0, lightness: " + PhotoshopHelpers.FormatJSONDouble(diff) + "})");
                     break;

                  case AdjustmentLayerType.colorBalance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "shadowLevels", axix = "yellowBlue" });
                     break;

                  case AdjustmentLayerType.blackAndWhite:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_blackWhite", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), type = "yellow" });
                     break;
               }
               break;

            case "SatScroll4":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               switch (type.Value)
               {
                  case AdjustmentLayerType.levels:
                     // Levels output black point, the field AdjustmentBlacksFn also moves.
                     this.SendCepScript("ModifyAdjustmentLevels({ inBlack:0,inWhite:0,gamma:0,outBlack:" + PhotoshopHelpers.FormatJSONDouble(diff) + ",outWhite:0})");
                     break;

                  case AdjustmentLayerType.colorBalance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "midtoneLevels", axix = "cyanRed" });
                     break;

                  case AdjustmentLayerType.blackAndWhite:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_blackWhite", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), type = "green" });
                     break;
               }
               break;

            case "SatScroll5":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               switch (type.Value)
               {
                  case AdjustmentLayerType.levels:
                     // Levels output white point, the field AdjustmentWhitesFn also moves.
                     this.SendCepScript("ModifyAdjustmentLevels({ inBlack:0,inWhite:0,gamma:0,outBlack:0,outWhite:" + PhotoshopHelpers.FormatJSONDouble(diff) + "})");
                     break;

                  case AdjustmentLayerType.colorBalance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "midtoneLevels", axix = "magentaGreen" });
                     break;

                  case AdjustmentLayerType.blackAndWhite:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_blackWhite", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), type = "cyan" });
                     break;
               }
               break;

            case "SatScroll6":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               switch (type.Value)
               {
                  case AdjustmentLayerType.colorBalance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "midtoneLevels", axix = "yellowBlue" });
                     break;

                  case AdjustmentLayerType.blackAndWhite:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_blackWhite", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), type = "blue" });
                     break;
               }
               break;

            case "SatScroll7":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               switch (type.Value)
               {
                  case AdjustmentLayerType.colorBalance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "highlightLevels", axix = "cyanRed" });
                     break;
               }
               break;

            case "SatScroll8":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               switch (type.Value)
               {
                  case AdjustmentLayerType.colorBalance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "highlightLevels", axix = "magentaGreen" });
                     break;

                  case AdjustmentLayerType.blackAndWhite:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_blackWhite", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), type = "magenta" });
                     break;
               }
               break;

            case "SatScrollFn1":
               if (_layerData?.Type != LayerType.adjustmentLayer)
                  return;

               type = _layerData?.AdjustmentType;
               if (!type.HasValue)
                  return;

               switch (type.Value)
               {
                  case AdjustmentLayerType.colorBalance:
                     this._photoshopConnection.PutJSONMessage("adjustment_layer_mod_colorBalance", new { diff = PhotoshopHelpers.FormatJSONDouble(diff), tonality = "highlightLevels", axix = "yellowBlue" });
                     break;
               }
               break;

            case "ChangeBlendMode":
               // ChangeBlendMode, ActiveLayer and the colour H, S and B controls pass diff
               // straight through as deltas.
               this._photoshopConnection.PutDeltaMessage("changeBlendMode", diff);
               break;

            case "ActiveLayer":
               this._photoshopConnection.PutDeltaMessage("activelayer", diff);
               break;

            case "ForeColorH":
               this._photoshopConnection.PutDeltaMessage("forecolor_h", diff);
               break;

            case "ForeColorS":
               this._photoshopConnection.PutDeltaMessage("forecolor_s", diff);
               break;

            case "ForeColorB":
               this._photoshopConnection.PutDeltaMessage("forecolor_b", diff);
               break;

            case "BackColorH":
               this._photoshopConnection.PutDeltaMessage("backcolor_h", diff);
               break;

            case "BackColorS":
               this._photoshopConnection.PutDeltaMessage("backcolor_s", diff);
               break;

            case "BackColorB":
               this._photoshopConnection.PutDeltaMessage("backcolor_b", diff);
               break;

            case "BrushSize":
               // Brush scripts embed diff as plain integer text: BrushSize with diff -3 sends
               // ModifyBrush('diameter', -3).
               this.SendCepScript("ModifyBrush('diameter', " + diff + ")");
               break;

            case "BrushMode":
               this.SendCepScript("ModifyBrush('mode', " + diff + ")");
               break;

            case "BrushOpacity":
               this.SendCepScript("ModifyBrush('opacity', " + diff + ")");
               break;

            case "BrushFlow":
               this.SendCepScript("ModifyBrush('flow', " + diff + ")");
               break;

            case "BrushSmooth":
               this.SendCepScript("ModifyBrush('smooth', " + diff + ")");
               break;

            case "BrushPressure":
               this.SendCepScript("ModifyBrush('pressure', " + diff + ")");
               break;

            case "RoundBrushHardness":
               this.SendCepScript("ModifyBrush('hardness', " + diff + ")");
               break;

            case "RoundBrushAngle":
               this.SendCepScript("ModifyBrush('angle', " + diff + ")");
               break;

            case "RoundBrushRoundness":
               this.SendCepScript("ModifyBrush('roundness', " + diff + ")");
               break;

            case "RoundBrushSpacing":
               this.SendCepScript("ModifyBrush('spacing', " + diff + ")");
               break;

            case "LayerFill":
               // Fill and opacity deltas use the same names that LayerFillTo100 and
               // LayerOpacityTo100 send "100" on.
               this._photoshopConnection.PutDeltaMessage("layerfill", diff);
               break;

            case "LayerOpacity":
               this._photoshopConnection.PutDeltaMessage("layeropacity", diff);
               break;

            case "ZoomInOut":
               // Embedded the same way: diff 2 sends ChangeZoom(2), while the dial's zoom state
               // sends a zoom delta message instead.
               this.SendCepScript("ChangeZoom(" + diff + ")");
               break;

            case "CameraRawAdjustments":
               // The window receives the action parameter and diff unchanged.
               this._cameraRawWindow.ApplyAdjustment(parameter, diff);
               break;

            default:
               // Unknown adjustment names are only traced; nothing is sent and no exception
               // reaches the caller.
               Tracer.Trace("Unknown adjustment '" + adjustmentName + "'");
               break;
         }
      }
   }
}
