/*
 * Holds a single lexical token: its kind, its text, the line and column where it was found, and an
 * optional source name. The constructor sets all of these once, and they are read through get-only
 * properties.
 */
using Solnetor.Text;

namespace Solnetor.Text
{
  public class Token
  {
    private string source;      // may be null
    private int line;
    private int column;
    private string value;
    private TokenKind kind;

    public Token( TokenKind kind, string value, int line, int column, string source )
    {
      this.kind = kind;
      this.value = value;
      this.line = line;
      this.column = column;
      this.source = source;
    }

    public string Source { get { return source; } }
    public int Column { get { return column; } }
    public TokenKind Kind { get { return kind; } }
    public int Line { get { return line; } }
    public string Value { get { return value; } }
  }
}
