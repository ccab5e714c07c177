/*
 * Collects everything written through the string overrides into an in-memory buffer preallocated
 * for 65,536 characters.
 */
using System.IO;
using System.Text;

namespace VisionSyncLib
{
    public class TextBoxTextWriter : TextWriter
    {
        StringBuilder text;

        public override Encoding Encoding => null;

        public TextBoxTextWriter()
        {
            this.text = new StringBuilder(65536);
        }
        
        public override void Write(string str)
        {
            this.text.Append(str);
        }

        public override void WriteLine(string str)
        {
            // Always appends CRLF, regardless of the writer's NewLine setting.
            this.text.Append(str + "\r\n");
        }
    }
}
