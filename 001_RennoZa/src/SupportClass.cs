using System;
using System.Collections.Generic;

namespace RennoZa
{
    /// <summary>
    /// Support of the converted code: a shared random number generator and a string tokenizer.
    /// </summary>
    public class SupportClass
    {
        public static Random Random = new Random();

        /// <summary>
        /// The tokens of a string between any of the delimiter characters; empty tokens are skipped.
        /// </summary>
        public class Tokenizer
        {
            private readonly Queue<string> tokens = new Queue<string>();

            /// <summary>
            /// The whole source is split at once. A null source gives no tokens, and runs of
            /// delimiters leave no empty tokens: "a,,b" with "," gives "a" then "b".
            /// </summary>
            public Tokenizer(string source, string delimiters)
            {
                foreach (string lcToken in (source ?? "").Split(delimiters.ToCharArray()))
                {
                    if (lcToken.Length > 0)
                    {
                        tokens.Enqueue(lcToken);
                    }
                }
            }

            public int Count
            {
                get { return tokens.Count; }
            }

            public bool HasMoreTokens()
            {
                return tokens.Count > 0;
            }

            /// <summary>
            /// Queue.Dequeue throws InvalidOperationException once the tokens run out, so check
            /// HasMoreTokens or Count first.
            /// </summary>
            public string NextToken()
            {
                return tokens.Dequeue();
            }
        }
    }
}
