// A stand-in for Microsoft SQL Server: the T-SQL tokenizer and the splitting of a batch into statements
// (IF/ELSE and BEGIN/END blocks included).
namespace SqlServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public enum TokenKind
    {
        Word,
        Quoted,
        String,
        Number,
        Variable,
        Symbol,
    }

    public class Token
    {
        public TokenKind Kind { get; set; }
        public string Text { get; set; }
        public int Position { get; set; }
        public int End { get; set; }

        public bool IsWord(string word)
        {
            return Kind == TokenKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsSymbol(string symbol)
        {
            return Kind == TokenKind.Symbol && Text == symbol;
        }

        public bool IsName
        {
            get { return Kind == TokenKind.Word || Kind == TokenKind.Quoted; }
        }
    }

    /// <summary>
    /// A parsed statement: a plain statement, an IF with its branches, or a BEGIN ... END block.
    /// </summary>
    public class Node
    {
        public List<Token> Tokens { get; set; }
        public Node Then { get; set; }
        public Node Else { get; set; }
        public List<Node> Block { get; set; }
    }

    public static class Tokens
    {
        public static List<Token> Read(string text)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }

                if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
                {
                    while (i < text.Length && text[i] != '\n')
                    {
                        i++;
                    }

                    continue;
                }

                if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    int close = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = close < 0 ? text.Length : close + 2;
                    continue;
                }

                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < text.Length && text[i + 1] == '\''))
                {
                    i += c == '\'' ? 1 : 2;
                    var value = new StringBuilder();
                    // An unclosed string here takes the rest of the text as its value without
                    // error, where SQL Server rejects the batch with an unclosed quotation mark
                    // error.
                    while (i < text.Length)
                    {
                        if (text[i] == '\'')
                        {
                            if (i + 1 < text.Length && text[i + 1] == '\'')
                            {
                                value.Append('\'');
                                i += 2;
                                continue;
                            }

                            i++;
                            break;
                        }

                        value.Append(text[i++]);
                    }

                    tokens.Add(new Token { Kind = TokenKind.String, Text = value.ToString(), Position = start, End = i });
                    continue;
                }

                // Double quotes always delimit an identifier here. SQL Server does so only with
                // QUOTED_IDENTIFIER ON and reads them as a string literal when it is OFF.
                if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    i++;
                    var value = new StringBuilder();
                    while (i < text.Length)
                    {
                        if (text[i] == close)
                        {
                            if (i + 1 < text.Length && text[i + 1] == close)
                            {
                                value.Append(close);
                                i += 2;
                                continue;
                            }

                            i++;
                            break;
                        }

                        value.Append(text[i++]);
                    }

                    tokens.Add(new Token { Kind = TokenKind.Quoted, Text = value.ToString(), Position = start, End = i });
                    continue;
                }

                if (char.IsDigit(c) || (c == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                {
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '.'))
                    {
                        i++;
                    }

                    tokens.Add(new Token { Kind = TokenKind.Number, Text = text.Substring(start, i - start), Position = start, End = i });
                    continue;
                }

                if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    i++;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '#' || text[i] == '$' || text[i] == '@'))
                    {
                        i++;
                    }

                    var word = text.Substring(start, i - start);
                    tokens.Add(new Token { Kind = c == '@' ? TokenKind.Variable : TokenKind.Word, Text = word, Position = start, End = i });
                    continue;
                }

                if (i + 1 < text.Length)
                {
                    var pair = text.Substring(i, 2);
                    if (pair == "<>" || pair == "!=" || pair == "<=" || pair == ">=" || pair == "||")
                    {
                        tokens.Add(new Token { Kind = TokenKind.Symbol, Text = pair, Position = start, End = i + 2 });
                        i += 2;
                        continue;
                    }
                }

                tokens.Add(new Token { Kind = TokenKind.Symbol, Text = c.ToString(), Position = start, End = i + 1 });
                i++;
            }

            return tokens;
        }

        /// <summary>
        /// Splits a batch into statements at semicolons and at the words that begin a statement.
        /// </summary>
        public static List<List<Token>> Split(List<Token> tokens)
        {
            var statements = new List<List<Token>>();
            var current = new List<Token>();
            int depth = 0;
            int caseDepth = 0;
            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                if (token.IsSymbol(";") && depth == 0)
                {
                    Flush(statements, ref current);
                    continue;
                }

                // Statement boundaries come from a fixed keyword list checked against the first
                // and previous words, not from the T-SQL grammar SQL Server parses with. A
                // construct the list does not foresee can therefore be split or joined differently
                // than SQL Server would.
                if (depth == 0 && current.Count > 0 && Starts(token, current, caseDepth))
                {
                    Flush(statements, ref current);
                }

                if (token.IsSymbol("("))
                {
                    depth++;
                }
                else if (token.IsSymbol(")"))
                {
                    depth--;
                }
                else if (token.IsWord("CASE"))
                {
                    caseDepth++;
                }
                else if (token.IsWord("END") && caseDepth > 0)
                {
                    caseDepth--;
                }

                current.Add(token);

                // CREATE PROCEDURE / VIEW / FUNCTION / TRIGGER takes the rest of the batch.
                if (current.Count >= 2 && current[0].IsWord("CREATE") && IsModule(current))
                {
                    current.AddRange(tokens.GetRange(i + 1, tokens.Count - i - 1));
                    break;
                }
            }

            Flush(statements, ref current);
            return statements;
        }

        private static bool IsModule(List<Token> current)
        {
            var last = current[current.Count - 1];
            bool module = last.IsWord("PROCEDURE") || last.IsWord("PROC") || last.IsWord("VIEW") || last.IsWord("FUNCTION") || last.IsWord("TRIGGER");
            return module && (current.Count == 2 || (current.Count == 4 && current[1].IsWord("OR")));
        }

        private static void Flush(List<List<Token>> statements, ref List<Token> current)
        {
            if (current.Count > 0)
            {
                statements.Add(current);
                current = new List<Token>();
            }
        }

        private static bool Starts(Token token, List<Token> current, int caseDepth)
        {
            if (token.Kind != TokenKind.Word)
            {
                return false;
            }

            var first = current[0].Text.ToUpperInvariant();
            var previous = current[current.Count - 1];
            switch (token.Text.ToUpperInvariant())
            {
                case "DECLARE":
                case "USE":
                case "PRINT":
                case "RAISERROR":
                case "THROW":
                case "RETURN":
                case "MERGE":
                case "CREATE":
                    return true;
                case "IF":
                    return !(previous.IsWord("TABLE") || previous.IsWord("PROCEDURE") || previous.IsWord("PROC") || previous.IsWord("VIEW") || previous.IsWord("DATABASE") || previous.IsWord("INDEX"));
                case "ELSE":
                case "END":
                    return caseDepth == 0;
                case "BEGIN":
                    return caseDepth == 0;
                case "DROP":
                    return first != "ALTER";
                case "SET":
                    return first != "UPDATE" && first != "MERGE" && first != "ALTER";
                case "SELECT":
                    return (first != "INSERT" || current.Any(t => t.IsWord("EXEC") || t.IsWord("EXECUTE") || t.IsWord("VALUES"))) && first != "CREATE" && !previous.IsWord("UNION") && !previous.IsWord("ALL") && !previous.IsWord("EXCEPT") && !previous.IsWord("INTERSECT");
                case "INSERT":
                case "UPDATE":
                case "DELETE":
                    return first != "MERGE" && first != "ALTER" && first != "CREATE" && !previous.IsWord("ON");
                case "EXEC":
                case "EXECUTE":
                    return first != "INSERT";
                default:
                    return false;
            }
        }

        /// <summary>
        /// Groups statements into IF/ELSE and BEGIN ... END nodes.
        /// </summary>
        public static List<Node> Parse(string text)
        {
            var statements = Split(Read(text));
            var nodes = new List<Node>();
            int index = 0;
            while (index < statements.Count)
            {
                nodes.Add(Parse(statements, ref index));
            }

            return nodes;
        }

        private static Node Parse(List<List<Token>> statements, ref int index)
        {
            var statement = statements[index++];
            if (statement[0].IsWord("BEGIN") && statement.Count == 1)
            {
                var block = new List<Node>();
                while (index < statements.Count && !(statements[index][0].IsWord("END") && statements[index].Count == 1))
                {
                    block.Add(Parse(statements, ref index));
                }

                index++;
                return new Node { Block = block };
            }

            if (statement[0].IsWord("IF"))
            {
                var node = new Node { Tokens = statement };
                if (index < statements.Count)
                {
                    node.Then = Parse(statements, ref index);
                }

                if (index < statements.Count && statements[index][0].IsWord("ELSE") && statements[index].Count == 1)
                {
                    index++;
                    if (index < statements.Count)
                    {
                        node.Else = Parse(statements, ref index);
                    }
                }

                return node;
            }

            return new Node { Tokens = statement };
        }
    }
}
