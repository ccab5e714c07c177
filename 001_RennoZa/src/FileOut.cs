/*
 * Writes text to one file through a single StreamWriter kept in FileW. Call initialize first, then
 * write as often as needed, then close. Each method reports an IOException as a message string
 * that names the method and path, and returns an empty string on success.
 */
using System;
using System.IO;
using System.Text;

namespace RennoZa
{
    public class FileOut
    {
        internal StreamWriter FileW;
        internal string DestinationPath;

        [STAThread]
        public static void Main(string[] args)
        {
        }

        public virtual string initialize(string Path)
        {
            // The incoming path is passed through HTMLFunc.unescape before use, so callers may
            // hand over an escaped path; the unescaped form is kept for error messages.
            DestinationPath = HTMLFunc.unescape(Path);
            try
            {
                // The false argument truncates an existing file instead of appending, and the text
                // is encoded with the system default code page.
                FileW = new StreamWriter(DestinationPath, false, System.Text.Encoding.Default);
            }
            catch (System.IO.IOException ex)
            {
                return "Error: Class FileOut.initialize. Path = " + DestinationPath + "  Error Message = " + ex.Message;
            }
            return "";
        }

        public virtual string write(string data)
        {
            try
            {
                // FileW is null until initialize has succeeded, and the catch below handles only
                // IOException, so calling write first throws out of the method.
                FileW.Write(data);
                // Flushing after every write puts each chunk on disk at once.
                FileW.Flush();
            }

            catch (System.IO.IOException ex)
            {
                return "Error: Class FileOut.write. Path = " + DestinationPath + "  Error Message = " + ex.Message;
            }
            return "";
        }

        public virtual string close()
        {
            try
            {
                FileW.Close();
            }
            catch (System.IO.IOException ex)
            {
                return "Error: Class FileOut.close. Path = " + DestinationPath + "  Error Message = " + ex.Message;
            }

            return "";
        }
    }
}
