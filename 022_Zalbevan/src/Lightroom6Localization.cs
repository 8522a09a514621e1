/*
 * Looks up translated UI strings in a Lightroom language file. SetLanguage should run first: it
 * clears the cache and finds a TranslatedStrings_Lr_<language>_*.txt file in that language's
 * folder under the application resources. GetTranslation takes a key=default string, scans the
 * file line by line for the same key and returns the text after its equals sign. It falls back to
 * the default text when there is no file, no match or a read error. Results can optionally be kept
 * in a per-instance cache keyed by the key plus its equals sign.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Provides localization
    /// </summary>
    public class Lightroom6Localization
    {
        /// <summary>
        /// Null when no language is set or no matching file was found, which makes every lookup
        /// return its default text.
        /// </summary>
        private String _languageFilePath = null;
        
        private Dictionary<String, String> _translationCache = new Dictionary<String, String>();
        
        public void SetLanguage( String language )
        {
            Tracer.Trace( $"Language '{language}'" );

            _translationCache.Clear();

            _languageFilePath = null;
            if( String.IsNullOrEmpty( language ) )
            {
                return;
            }
            var directoryPath = Path.Combine( Lightroom6Helpers.GetResourcesDirectory(), language );
            if( Helpers.IsMacintosh() )
            {
                // macOS localized resource folders carry a .lproj suffix after the language name.
                directoryPath += ".lproj";
            }

            Tracer.Trace( $"Directory '{directoryPath}'" );

            try
            {
                var directoryInfo = new DirectoryInfo( directoryPath );
                if( directoryInfo.Exists )
                {
                    var files = directoryInfo.GetFiles( $"TranslatedStrings_Lr_{language}_*.txt" );
                    // If several files match the pattern, the first one returned is used. If none
                    // match, the path stays null.
                    _languageFilePath = files.Length == 0 ? null : files[0].FullName;
                }
            }
            catch( Exception ex )
            {
                Tracer.Trace( "Cannot get language file", ex );
                _languageFilePath = null;
            }

            Tracer.Trace( $"File '{_languageFilePath}'" );
        }

        public String GetTranslation( String textToTranslate, Boolean cacheTranslation )
        {
            // Input must look like key=default. A missing '=' (index -1) or an empty key (index 0)
            // throws before any file access.
            var indexOfEqual = textToTranslate.IndexOf( '=' );
            if( indexOfEqual <= 0 )
            {
                throw new Exception( $"Wrong text to translate: '{textToTranslate}'" );

            }            
            if( !String.IsNullOrEmpty( _languageFilePath ) && File.Exists( _languageFilePath ) )
            {
                try
                {
                    // The key keeps its '=' so it cannot match a longer key that merely starts
                    // with the same text. For Save=Save file the prefix is Save=.
                    var startTextToReplace = textToTranslate.Substring( 0, indexOfEqual + 1 );
                    // A call with caching off skips the cache and always reads the file, even when
                    // an earlier call cached the key.
                    if( cacheTranslation &&  _translationCache.ContainsKey( startTextToReplace ) )
                    {
                        var value = _translationCache[startTextToReplace];
                        
                        Tracer.Trace( $"Using cached '{value}'" );
                        
                        return value;
                    }
                    using( var reader = new StreamReader( _languageFilePath, Encoding.UTF8 ) )
                    {
                        while( reader.Peek() >= 0 )
                        {
                            // Surrounding double quotes are stripped so that quoted lines still
                            // match. The value is everything after the line's first '='.
                            var line = reader.ReadLine().Trim( '\"' );
                            if( line.StartsWith( startTextToReplace ) )
                            {
                                var value = line.Substring( line.IndexOf( '=' ) + 1 );
                                if( cacheTranslation )
                                {
                                    _translationCache[startTextToReplace] = value;
                                }

                                Tracer.Trace( $"Using value '{value}'" );

                                return value;
                            }
                        }
                    }
                }
                catch( Exception ex )
                {
                    // Read errors are only logged, and control falls through to the default text.
                    Tracer.Trace( $"Cannot read from '{_languageFilePath}'", ex );
                }
            }
            // Example: Save=Save file falls back to Save file. A fallback like this is never
            // stored in the cache.
            var defaultValue = textToTranslate.Substring( indexOfEqual + 1 );

            Tracer.Trace( $"Using default value '{defaultValue}'" );

            return defaultValue;
        }
    }
}
