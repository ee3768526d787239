/*
 * Appends text messages to per-day log files under the user's local application data folder.
 * Callers get the single LogWriter through Instance, which creates the directory and the shared
 * queue. WriteToLog filters by the Globals logging flags, stamps each message as a Log, queues it
 * and flushes at once, so each entry lands in the file named after its own date.
 */
using System;
using GalraRel.Screensaver.Model;
using System.IO;
using System.Collections.Generic;

namespace GalraRel.Screensaver.Logging
{
    public class Log
    {
        public Log( string message )
        {
            Message = message;
            LogDate = DateTime.Now.ToString( "yyyy-MM-dd" );
            // The hh and tt formats give a 12-hour clock with the current culture's AM/PM
            // designator, for example 02:05:09.123 PM.
            LogTime = DateTime.Now.ToString( "hh:mm:ss.fff tt" );
        }

        public string Message { get; set; }
        public string LogTime { get; set; }
        public string LogDate { get; set; }
    }

    public class LogWriter
    {
        /// <summary>
        /// The path ends in a backslash so FlushLog can append the file name directly.
        /// </summary>
        static readonly string logDir = Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ) + "\\GalraRel\\Screensaver\\Log\\";
        static readonly string logFile = "Screensaver.log";
        static readonly int maxLogAge = 300;
        private static LogWriter instance;

        static int queueSize = 10;
        static DateTime LastFlushed = DateTime.Now;
        static Queue<Log> logQueue;

        private LogWriter()
        {
        }

        public static LogWriter Instance
        {
            get
            {
                if( instance == null )
                {
                    instance = new LogWriter();
                    
                    if( Globals.IsLogEnabled )
                    {
                        if( !Directory.Exists( logDir ) )
                        {
                            Directory.CreateDirectory( logDir );
                        }
                    }

                    // The queue is created only here. The constructor is private, so every
                    // instance comes through this getter, and WriteToLog and FlushLog always find
                    // the queue created.
                    logQueue = new Queue<Log>();
                }
                return instance;
            }
        }

        public void WriteToLog( string message, bool IsDebugMessage = false )
        {
            if( Globals.IsLogEnabled )
            {
                // Debug messages pass only when extensive logging is on. All other messages pass
                // whenever logging is enabled.
                if( ( IsDebugMessage && Globals.IsExtensiveLoggingEnabled ) || !IsDebugMessage )
                {
                    lock( logQueue )
                    {
                        var log = new Log( message );
                        logQueue.Enqueue( log );

                        FlushLog();
                    }
                }
            }
        }

        // in seconds
        private bool DoPeriodicFlush()
        {
            if((DateTime.Now - LastFlushed).TotalSeconds >= maxLogAge)
            {
                LastFlushed = DateTime.Now;
                return true;
            }

            return false;
        }

        public void FlushLog()
        {
            if( Globals.IsLogEnabled )
            {
                while( logQueue.Count > 0 )
                {
                    var log = logQueue.Dequeue();
                    // A Log dated yyyy-MM-dd goes to logDir plus "yyyy-MM-dd_Screensaver.log".
                    // FileMode.Append creates the file if it is missing and otherwise writes after
                    // its existing content.
                    var filename = logDir + log.LogDate + "_" + logFile;

                    using ( var fs = File.Open( filename, FileMode.Append, FileAccess.Write ) )
                    {
                        using ( var sw = new StreamWriter( fs ) )
                        {
                            sw.WriteLine( "{0} RenbeVan:\t{1}", log.LogTime, log.Message );
                        }
                    }
                }
            }
        }
    }
}
