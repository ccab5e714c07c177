/*
 * Runs an export script through a ScriptEngine and returns what was logged. Execute points the
 * static Logger at the caller's writer and resets its archive. It then configures a new engine
 * (connection, filter, export info, RS filter, output paths), fetches the script and runs it. On
 * success it fills the UNC and HTTP path refs; failures and exceptions are logged and clear
 * isSuccess, which is never set true here, so callers must start it as true. DecryptScript accepts
 * a file only when it is wrapped in the fixed header and trailer, and returns the text between
 * them.
 */
using System;
using System.IO;

using Solnetor.Text;
using RennoZa;
using Common;

  namespace VisionSyncLib
  {
  	public class VisionSync
  	{
      private ScriptEngine engine = new ScriptEngine();
      
      public static string localKey = null;
      public static string version = "1.39";
      public static string date = "9/4/2007";
      public static bool bOpenScripts = false;
      /// <summary>
      /// The header and trailer include CRLFs: a file must begin with "VisionSync script" plus CRLF
      /// and end with CRLF, "Valid", CRLF.
      /// </summary>
      private static string scriptHeader = "VisionSync script\r\n";
      private static string scriptTrailer = "\r\nValid\r\n";
      
      public static string GetDebugMode()
      {
        return "DEBUGMODE='false'";
      }
      
      public static string Execute( int l_exports, string[] vars,
          string cServer, string cDatabase, TextWriter output, int l_rs_real,
          ref string uncFullPath, ref string httpFullPath, ref bool isSuccess )
      {
        // Passes an empty processed table name to the full overload.
        return Execute( l_exports, vars, cServer, cDatabase, output, l_rs_real,
          ref uncFullPath, ref httpFullPath, ref isSuccess, string.Empty );
        
      }
      public static string Execute( int l_exports, string[] vars, string cServer, string cDatabase, TextWriter output, int l_rs_real, ref string uncFullPath, ref string httpFullPath, ref bool isSuccess, string processedTableName )
      {
        RSFilt rsFiltering;
        ScriptEngine eng;
        string expScript;

        // Logger is static, so its writer and archive are shared state; they are reset before
        // anything is logged for this run.
        Common.Logger.Out = output;
        Common.Logger.ResetArchive();
        
        try
        { 
          rsFiltering = new RSFilt();
          eng = new ScriptEngine();
          // An exception from any set-up call skips straight to the catch, which logs the message
          // and clears isSuccess.
          eng.createDBconn(cServer, cDatabase);
          eng.setFilterInfo(l_rs_real, processedTableName );
          eng.setExportInfo( l_exports );
          eng.setRSFilt( rsFiltering );
          eng.setOutputPaths();

          if( eng.VerifyOnly )
          {
            // Verify-only mode returns this fixed text instead of the log archive and leaves
            // isSuccess and both path refs untouched.
            return "HL7 - verify is good, yes?";
          } else
          {
            expScript = "";
            // An unrecognised export type leaves expScript empty, and it is still logged and
            // passed to ExecuteScript.
            switch( eng.getExpType() )
            {
              case "BASIC":  expScript = "HL7 Basic script"; break;
              case "PLUS":   expScript = "HL7 Plus script";  break;
              default:       break;
            }
        
            TextReader    tr = eng.getScript();

            Logger.WriteLine( "{0}: Begin {1}: {2}", 
              DateTime.Now.ToString(),
              eng.VerifyOnly ? "verification" : "execution",
              expScript );
            
            DateTime start = DateTime.Now;
            string verb;
            if( eng.ExecuteScript(tr, expScript, vars) )
            {
              verb = eng.VerifyOnly ? "VALIDATED": "SUCCEEDED";
              // The path refs are updated only on success; on failure they keep whatever the
              // caller passed in.
              uncFullPath  = eng.getUNCpath();
              httpFullPath = eng.getHTTPpath();
            } else {
              verb = "FAILED";
              isSuccess = false;
            }
            // The timing covers ExecuteScript and the path lookups, measured with wall-clock
            // DateTime.Now.
            TimeSpan elapsed = DateTime.Now - start;
            string stat = string.Format( "{0}: elapsed time = {1}", verb, elapsed.ToString() );
            Logger.Write( "{0}: ", DateTime.Now.ToString() );
            Logger.WriteLine( stat );
          }
        }
        catch( Exception ex )
        {
          Logger.WriteLine( "Error: {0}", ex.Message );
          isSuccess = false;
        }
        return Logger.LogArchive;
      }
      
      /// <summary>
      /// Returns false with sr null when the file cannot be read or lacks the wrapper, because
      /// every exception is swallowed.
      /// </summary>
      private static bool DecryptScript( string filename, out StringReader sr )
      {
        bool success;

        success = false;
        sr = null;

        try
        {
          using( FileStream fs = new FileStream( filename, FileMode.Open, FileAccess.Read ) )
          {
            sr = null;
            BinaryReader br = new BinaryReader( fs );
            FileInfo fi = new System.IO.FileInfo( filename );
            int nb = (int) fi.Length;
            byte[] scriptBytes = br.ReadBytes( nb );
            string script = System.Text.Encoding.ASCII.GetString( scriptBytes );
            // The header is 19 characters and the trailer 9, so a file of header, "X" and trailer
            // passes and yields the body "X".
            if( script.Length > scriptHeader.Length
              && script.Substring( 0, scriptHeader.Length ) == scriptHeader
              && script.Substring( script.Length - scriptTrailer.Length, scriptTrailer.Length ) == scriptTrailer )
            {
              // The body starts right after the header and its length is the total minus both
              // wrappers.
              sr = new StringReader( script.Substring( scriptHeader.Length, script.Length - scriptHeader.Length - scriptTrailer.Length ) );
              success = true;
            }
          }
        }
        catch( Exception )
        {
        }
        return success;
      }
    }
  }
