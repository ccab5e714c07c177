/*
 * Declares two shared types: a callback interface that maps a variable name to a string, and an
 * enumeration of token kinds with explicit values 0 through 28.
 */
using System.Web;
using System.Web.Configuration;


namespace Solnetor.Text {
    public interface ICallback {
        string LookupString(string var);
    }

    /// <summary>
    /// Each value is set explicitly, so reordering members does not change their numbers; Unknown
    /// is 0 and so is the default of an unset field.
    /// </summary>
    public enum TokenKind {
        Unknown = 0,
        Word = 1,
        Number = 2,
        QuotedString = 3,
        Variable = 4,
        Comment = 5,
        SymbolAssign = 6,
        SymbolEqual = 7,
        SymbolNotEqual = 8,
        SymbolGreaterThan = 9,
        SymbolGreaterThanEqual = 10,
        SymbolLessThan = 11,
        SymbolLessThanEqual = 12,
        SymbolLeftParen = 13,
        SymbolRightParen = 14,
        TableColumnPair = 15,
        SymbolLeftBracket = 16,
        SymbolColon = 17,
        SymbolComma = 18,
        SymbolEOS = 19,                 // End of statement
        SymbolLeftBrace = 20,
        SymbolRightBrace = 21,
        SymbolEndComment = 22,
        Function = 23,
        WhiteSpace = 24,
        Symbol = 25,                    // Generic symbol type used for filling in string table member
        EOL = 26,
        EOF = 27,
        Directive = 28,
    }
}
