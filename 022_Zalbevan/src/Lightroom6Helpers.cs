/*
 * Builds the file-system paths the Lightroom code uses: per-user Lightroom and Camera Raw settings
 * folders, the installed application folder, and the resources, presets and classic presets
 * folders beneath it. Each path branches on Helpers.IsMacintosh, using fixed locations under the
 * home Library folder on macOS and the roaming application data folder or the registry on Windows.
 * The Windows application folder is resolved once and kept in a static field, and every
 * resources-based getter derives from it.
 */
namespace Zalbevan
{
    using Microsoft.Win32;
    using System;
    using System.Diagnostics;
    using System.IO;

    public static class Lightroom6Helpers
    {
        public static String GetUserDirectory()
        {
            if( Helpers.IsMacintosh() )
            {
                var homeFolder = System.Environment.GetFolderPath( System.Environment.SpecialFolder.Personal );
                return Path.Combine( homeFolder, "Library", "Application Support", "Adobe", "Lightroom" );
            }
            return Path.Combine( System.Environment.GetFolderPath( System.Environment.SpecialFolder.ApplicationData ), "Adobe", "Lightroom" );
        }

        public static String GetCameraRawSettingsDirectory()
        {
            if( Helpers.IsMacintosh() )
            {
                var homeFolder = System.Environment.GetFolderPath( System.Environment.SpecialFolder.Personal );
                return Path.Combine( homeFolder, "Library", "Application Support", "Adobe", "CameraRaw", "Settings" );
            }
            return Path.Combine( Environment.GetFolderPath( System.Environment.SpecialFolder.ApplicationData ), "Adobe", "CameraRaw", "Settings" );
        }

        /// <summary>
        /// Cached Windows application folder. Null or empty both count as unresolved, so a lookup
        /// that stored an empty string is repeated on the next call.
        /// </summary>
        private static String _applicationDirectory;

        public static String GetApplicationDirectory()
        {
            if( Helpers.IsMacintosh() )
            {
                // On macOS the application path is a fixed bundle location and the cache is not
                // touched.
                return @"/Applications/Adobe Lightroom/Adobe Lightroom.app";
            }
            if( !String.IsNullOrEmpty( _applicationDirectory ) )
            {
                return _applicationDirectory;
            }
            Tracer.Trace( "Reading LR application directory" );
            // The open command registered for the Lightroom 6 catalog association names the
            // executable. A value that is not a string becomes null through the as cast and takes
            // the Program Files fallback.
            var path = Win32Helpers.ReadRegistry64Value( RegistryHive.ClassesRoot, @"AdobeLightroom6.lrcat\shell\open\command", null ) as String;
            if( String.IsNullOrEmpty( path ) )
            {
                Tracer.Warning( "Cannot find registry key" );
                path = System.IO.Path.Combine( System.Environment.GetFolderPath( System.Environment.SpecialFolder.ProgramFiles ),
                    "Adobe", "Adobe Lightroom", "Lightroom.exe" );
            }
            else
            {
                // Example: "X\Lightroom.exe" "%1" loses its quotes, giving X\Lightroom.exe %1,
                // then loses %1, and the trailing space is trimmed, leaving X\Lightroom.exe.
                path = path.Replace( "\"", "" ).Replace( "%1", "" ).Trim();
            }
            // Only an existing file yields its parent folder. Otherwise an empty string is cached,
            // which the check above treats as not yet resolved.
            _applicationDirectory = System.IO.File.Exists( path ) ? System.IO.Path.GetDirectoryName( path ) : "";
            Tracer.Trace( $"Application directory: '{_applicationDirectory}'" );
            return _applicationDirectory;
        }

        public static String GetResourcesDirectory()
        {
            if( Helpers.IsMacintosh() )
            {
                // On macOS resources sit inside the app bundle's Contents folder.
                return Path.Combine( GetApplicationDirectory(), "Contents", "Resources" );
            }
            return Path.Combine( GetApplicationDirectory(), "Resources" );
        }

        public static String GetPresetsDirectory()
        {
            return Path.Combine( GetResourcesDirectory(), "Settings", "Adobe", "Presets" );
        }

        public static String GetClassicPresetsDirectory()
        {
            return Path.Combine( GetResourcesDirectory(), "Settings", "Classic" );
        }
    }
}
