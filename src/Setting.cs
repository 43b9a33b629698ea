/*
 * Holds window geometry and install-folder choices and persists them as indented JSON at
 * Global.SettingFilePath. Load copies values out of the file key by key, and Save writes them back
 * together with Global.DownloadCacheDirectory; a one-permit semaphore keeps the two from
 * overlapping. CheckInstallDir runs at construction and after each Load, registering the appstore
 * folder under Global.AppDataDirectory when no folder is registered and that folder exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace AllaTor
{
    class Setting
    {
        public Point WindowPosition = new Point( 0, 0 );
        public Size WindowSize = new Size( 0, 0 );
        public List<string> RegisteredInstallDir = new List<string>();

        public string LastestSelectInstallDir = "";

        /// <summary>
        /// Serializes Save and Load, including calls made from different threads.
        /// </summary>
        private SemaphoreSlim saveLoadSema = new SemaphoreSlim( 1, 1 );


        public Setting()
        {
            CheckInstallDir();
        }

        private void CheckInstallDir()
        {
            // Acts only on an empty list, and only adds the folder if it already exists on disk.
            if( RegisteredInstallDir.Count == 0 )
            {
                string path = Path.Combine(Global.AppDataDirectory, "appstore" );
                if( Directory.Exists( path ) )
                {
                    RegisteredInstallDir.Add( path );
                }
            }
        }

        public void Save()
        {
            saveLoadSema.Wait();
            try
            {
                // FileMode.Create truncates any existing file, so each save rewrites the whole
                // document; Load reads the same keys: Window.Position.X/Y,
                // Window.Size.Width/Height, LastestInstallDirectory, DLCacheDirectory and
                // InstallDirectories.
                using(FileStream fs = new FileStream(Global.SettingFilePath, FileMode.Create, FileAccess.Write ) )
                {
                    using( Utf8JsonWriter jsonWriter = new Utf8JsonWriter( fs, new JsonWriterOptions{
                                Indented = true
                            } ) )
                    {
                        jsonWriter.WriteStartObject();
                        jsonWriter.WriteStartObject( "Window" );
                        jsonWriter.WriteStartObject( "Position" );
                        jsonWriter.WriteNumber( "X", WindowPosition.X );
                        jsonWriter.WriteNumber( "Y", WindowPosition.Y );
                        jsonWriter.WriteEndObject();
                        jsonWriter.WriteStartObject( "Size" );
                        jsonWriter.WriteNumber( "Width", WindowSize.Width );
                        jsonWriter.WriteNumber( "Height", WindowSize.Height );
                        jsonWriter.WriteEndObject();
                        jsonWriter.WriteEndObject();
                    
                        jsonWriter.WriteString("LastestInstallDirectory", LastestSelectInstallDir );
                        jsonWriter.WriteString("DLCacheDirectory", Global.DownloadCacheDirectory );
                        jsonWriter.WriteStartArray("InstallDirectories");
                        foreach(var v in RegisteredInstallDir)
                        {
                            jsonWriter.WriteStringValue(v);
                        }
                        jsonWriter.WriteEndArray();
                    
                        jsonWriter.WriteEndObject();
                    }
                }
            }
            catch(Exception)
            {}
            
            // Exceptions above are swallowed, so an I/O or JSON error ends the save quietly; the
            // permit is released either way.
            saveLoadSema.Release();
        }

        public void Load()
        {
            // Called with the current and old setting paths before the file is looked for; if no
            // file exists afterwards, every field keeps its value.
            Global.MoveDataEnvironment(Global.SettingFilePath, Global.OldSettingFilePath );
            if(!File.Exists(Global.SettingFilePath))
            {
                return;
            }
            saveLoadSema.Wait();
            try
            {
                using(FileStream fs = new FileStream(Global.SettingFilePath, FileMode.Open, FileAccess.Read ) )
                {
                    using( JsonDocument jsonReader = JsonDocument.Parse( fs) )
                    {
                        if( jsonReader.RootElement.TryGetProperty( "Window", out var windowElement ) )
                        {
                            if( windowElement.TryGetProperty( "Position", out var posElement ) )
                            {
                                Util.JsonElementHelper helper = new Util.JsonElementHelper(posElement);
                                // &= does not short-circuit, so both reads run; the position
                                // changes only if X and Y were both read.
                                bool result = helper.GetProperty("X", out int x );
                                result &= helper.GetProperty("Y", out int y );
                                if( result ) {
                                    WindowPosition = new Point( x, y );
                                }
                            }
                            if( windowElement.TryGetProperty( "Size", out var sizeElement ) )
                            {
                                Util.JsonElementHelper helper = new Util.JsonElementHelper(sizeElement);
                                bool result = helper.GetProperty( "Width", out int w );
                                result &= helper.GetProperty( "Height", out int h );
                                if( result ) {
                                    WindowSize = new Size( w, h );
                                }
                            }
                        }
                    
                        // A missing key resets the field to an empty string instead of keeping the
                        // old value; a JSON null also becomes empty.
                        if(jsonReader.RootElement.TryGetProperty("LastestInstallDirectory", out var lastInstDir))
                        {
                            LastestSelectInstallDir = lastInstDir.GetString()?? "";
                        }
                        else
                        {
                            LastestSelectInstallDir = "";
                        }
                    
                        // Applied only if that folder exists now; otherwise
                        // Global.DownloadCacheDirectory stays as it was.
                        if(jsonReader.RootElement.TryGetProperty("DLCacheDirectory", out var dlCacheDir))
                        {
                            string temp = dlCacheDir.GetString()?? "";
                            if( Directory.Exists( temp ) ) {
                                Global.DownloadCacheDirectory = temp;
                            }
                        }
                    
                        // Cleared first, so a file without InstallDirectories leaves the list
                        // empty for CheckInstallDir to refill; null items are skipped, and a
                        // non-string item makes GetString throw, ending the parse with earlier
                        // fields already set.
                        RegisteredInstallDir.Clear();
                        if(jsonReader.RootElement.TryGetProperty("InstallDirectories", out var instDir) )
                        {
                            foreach(var v in instDir.EnumerateArray())
                            {
                                string? val = v.GetString() ;
                                if( val != null )
                                {
                                    RegisteredInstallDir.Add(val);
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception)
            {}

            
            saveLoadSema.Release();
            CheckInstallDir();
        }
    }
}
