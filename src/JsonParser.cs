using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// A hand-crafted characterwise JSON parser with one character read-ahead only.
    /// </summary>
    internal class JsonParser
    {
        /// <summary>
        /// Construct from a given input
        /// </summary>
        /// <param name="reader">the input to read from</param>
        internal JsonParser(TextReader reader)
        {
            this.reader = reader;
        }

        /// <summary>
        /// the current position in the input
        /// </summary>
        internal ulong Position
        {
            get
            {
                // Counts characters actually consumed from the reader. A pushed-back character
                // re-delivered by Undo is not counted twice.
                return this.charsRead;
            }
        }

        /// <summary>
        /// move forward to the next character
        /// </summary>
        /// <returns>as per TextReader.Read()</returns>
        private int NextChar()
        {
            // A pushed-back character is returned again without reading from the reader.
            if (undone)
            {
                undone = false;
            }
            else
            {
                next = reader.Read();
                if (next != -1)
                {
                    charsRead++;
                }
            }
            return next;
        }

        /// <summary>
        /// moves forward the next non-blank character
        /// </summary>
        /// <returns>the next non-blank character, or -1 in case of EOF</returns>
        internal int NextNonBlankChar()
        {
            if (undone)
            {
                undone = false;
            }
            else
            {
                while ((next = reader.Read()) != -1)
                {
                    charsRead++;
                    // Every character up to and including space counts as blank, which also covers
                    // control characters.
                    if (next > ' ')
                    {
                        break;
                    }
                }
            }
            return next;
        }

        /// <summary>
        /// Read the next string
        /// </summary>
        /// <returns>the next string</returns>
        internal string NextString()
        {
            if (NextNonBlankChar() != '"')
            {
                throw new RfcSerializationException(String.Format("'\"' expected, but '{0}' read near position {1}", (Char)next, charsRead));
            }
            StringBuilder sb = new StringBuilder();
            NextChar();
            Boolean escaped = false;
            // An escaped quote does not end the string. Only an unescaped quote does.
            while (next != -1 && !(next == '"' && !escaped))
            {
                if (escaped)
                {
                    switch (next)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        // ReadUnicodeChar may leave a character pushed back. The NextChar call at
                        // the end of the loop then re-delivers it.
                        case 'u': sb.Append(ReadUnicodeChar()); break;
                        default: throw new RfcSerializationException(String.Format("unknown escaped character '{0}' near position {1}", (char)next, charsRead));
                    }
                    escaped = false;
                }
                else if (next == '\\')
                {
                    escaped = true;
                }
                else
                {
                    sb.Append((char)next);
                }
                NextChar();
            }
            if (next == -1)
            {
                throw new RfcSerializationException("unterminated string");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Return the next integer
        /// </summary>
        /// <returns>the next integer</returns>
        internal int NextInt()
        {
            int result = 0;
            int ch = NextNonBlankChar();
            Boolean empty = true;
            // The end of input (-1) cast to char is 0xFFFF, which is not a digit, so the loop
            // stops. Only unsigned digits are read and no sign is accepted.
            while (Char.IsDigit((char)ch))
            {
                empty = false;
                result *= 10;
                result += next - '0';
                ch = NextChar();
            }
            // The character that stopped the digits is pushed back for the next read.
            Undo();
            if (empty)
            {
                throw new RfcSerializationException(String.Format("digit(s) expected near position {0}", charsRead));
            }
            return result;
        }

        /// <summary>
        /// Return the next boolean value
        /// </summary>
        /// <returns>the next boolean value</returns>
        internal bool NextBool()
        {
            switch (NextNonBlankChar())
            {
                // The remaining letters are read with NextChar, so no whitespace may appear inside
                // the word.
                case 'f': AssertString("alse"); return false;
                case 't': AssertString("rue"); return true;
                default:
                    throw new RfcSerializationException(String.Format("Boolean value (true or false) expected near position {0}", charsRead));
            }
        }

        /// <summary>
        /// Pushes back the last non-blank character so that it is read again
        /// </summary>
        internal void Undo()
        {
            // Only a non-blank character can be pushed back. Only one level of pushback exists, so
            // a second Undo before the next read has no further effect.
            if (next > ' ')
            {
                undone = true;
            }
        }

        /// <summary>
        /// Reads the next non-blank character and checks that it is the expected one
        /// </summary>
        /// <param name="c">the expected character</param>
        internal void AssertChar(char c)
        {
            if (NextNonBlankChar() != c)
            {
                throw new RfcSerializationException(String.Format("'{0}' expected, but '{1}' read near position {2}", c, (Char)next, charsRead));
            }
        }

        /// <summary>
        /// Reads a JSON array of strings
        /// </summary>
        /// <returns>the strings read</returns>
        internal string[] ReadStringArray()
        {
            List<String> result = new List<string>();
            AssertChar('[');
            // For an empty array "[]" the loop is never entered. The ']' just read is pushed back
            // and checked below.
            while (NextNonBlankChar() == '"')
            {
                // The opening quote is pushed back because NextString expects to read it itself.
                Undo();
                result.Add(NextString());
                int ch = NextNonBlankChar();
                if (ch != ',')
                {
                    break;
                }
            }
            // Pushes back the character that ended the list, so that AssertChar can require it to
            // be ']'.
            Undo();
            AssertChar(']');
            return result.ToArray();
        }

        /// <summary>
        /// Reads the next characters and checks that they match the expected string
        /// </summary>
        /// <param name="s">the expected characters</param>
        private void AssertString(string s)
        {
            for (int i = 0; i < s.Length; ++i)
            {
                if (NextChar() != s[i])
                {
                    throw new RfcSerializationException(String.Format("'{0}' expected, but '{1}' read near position {2}", s[i], (Char)next, charsRead));
                }
            }
        }

        /// <summary>
        /// Reads the four hex digits of a \u escape sequence
        /// </summary>
        /// <returns>the character denoted by the escape sequence</returns>
        private Char ReadUnicodeChar()
        {
            StringBuilder sb = new StringBuilder();
            int ch;
            // NextChar runs before the length test, so after four digits one extra character is
            // consumed. It is pushed back below.
            while ((ch = NextChar()) != -1 && sb.Length < 4)
            {
                char c = (char)ch;
                if (!Char.IsDigit(c) && "abcdefABCDEF".IndexOf(c) < 0)
                {
                    break;
                }
                sb.Append(c);
            }
            if (sb.Length != 4)
            {
                throw new RfcSerializationException(String.Format("invalid unicode escape sequence \\u{0} near position {1}", sb.ToString(), charsRead));
            }
            if (ch != -1)
            {
                // Hands back the character read past the fourth digit to the string loop.
                undone = true;
            }
            return (Char)Int32.Parse(sb.ToString(), System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>
        /// no null pointer
        /// </summary>
        private readonly TextReader reader;

        /// <summary>
        /// the current position
        /// </summary>
        private ulong charsRead;

        /// <summary>
        /// the undo coditional
        /// </summary>
        private Boolean undone;

        /// <summary>
        /// the next to parse
        /// </summary>
        private int next = -1;
    }
}
