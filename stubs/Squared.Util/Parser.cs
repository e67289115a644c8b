// Stand-in for Squared.Util.Expressions' Parser (splits expression text into tokens).
using System;
using System.Collections.Generic;

namespace Squared.Util.Expressions {
    public enum TokenType {
        // ( ) { }
        Parenthesis,
        // A number: digits with an optional fraction, signed by a leading '-' where no value precedes it.
        Literal,
        // Letters, digits and '_', not starting with a digit; word operators (and, clamp, ...) too.
        Identifier,
        // ',' '.' and the symbols + - * / % @ ? : & | ^ ! = < > != <= >=
        Operator
    }

    public struct Token {
        public TokenType Type;
        public string Text;
    }

    public class Parser {
        const string OperatorChars = "+-*/%@?:&|^!=<>.,";

        public IEnumerable<Token> Parse (string text) {
            var result = new List<Token>();
            int i = 0;
            while (i < text.Length) {
                char c = text[i];
                int start = i;
                if (Char.IsWhiteSpace(c)) {
                    i++;
                    continue;
                }

                // A '-' or '.' starts a number only where no value precedes it: "x-1" and "x - 1" are x
                // minus 1. After a word (which may be a word operator, as in "x gt -1") a '-' with a space
                // before it and a digit after it is a sign.
                var last = (result.Count > 0) ? result[result.Count - 1] : default(Token);
                bool valueBefore = (result.Count > 0) && IsValue(last) &&
                    !((last.Type == TokenType.Identifier) && (i > 0) && Char.IsWhiteSpace(text[i - 1]));
                bool numberStart = Char.IsDigit(c) ||
                    (!valueBefore && ((c == '-') || (c == '.')) && (i + 1 < text.Length) &&
                        (Char.IsDigit(text[i + 1]) || ((c == '-') && (text[i + 1] == '.'))));

                TokenType type;
                if (numberStart) {
                    i++;
                    while ((i < text.Length) && Char.IsDigit(text[i]))
                        i++;
                    if ((c != '.') && (i + 1 < text.Length) && (text[i] == '.') && Char.IsDigit(text[i + 1]))
                        i++;
                    while ((i < text.Length) && Char.IsDigit(text[i]))
                        i++;
                    type = TokenType.Literal;
                } else if (Char.IsLetter(c) || (c == '_')) {
                    while ((i < text.Length) && (Char.IsLetterOrDigit(text[i]) || (text[i] == '_')))
                        i++;
                    type = TokenType.Identifier;
                } else if ("(){}".IndexOf(c) >= 0) {
                    i++;
                    type = TokenType.Parenthesis;
                } else if (OperatorChars.IndexOf(c) >= 0) {
                    i++;
                    if ((i < text.Length) && (text[i] == '=') && ("!<>".IndexOf(c) >= 0))
                        i++;
                    type = TokenType.Operator;
                } else {
                    throw new Exception(String.Format("Parse error: Unexpected character '{0}' at {1} in '{2}'.", c, i, text));
                }

                result.Add(new Token { Type = type, Text = text.Substring(start, i - start) });
            }
            return result;
        }

        static bool IsValue (Token t) {
            return (t.Type == TokenType.Literal) || (t.Type == TokenType.Identifier) ||
                ((t.Type == TokenType.Parenthesis) && ((t.Text == ")") || (t.Text == "}")));
        }
    }
}
