// Replacement for the unavailable TreeLanguage library: the parser of the type notation (List Number, (Number, String) -> Boolean, {x: Number}, a).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TreeLanguage.Core.TypeChecking;

namespace TreeLanguage.Parsing
{
    public static class TypeCompiler
    {
        /// <summary>Parses a type; its variables (lower-case names) become the bound variables of the scheme.</summary>
        public static IGlobalType CompileGlobal(string text)
        {
            return GlobalType.Create(new TypeParser(text).ParseAll());
        }

        private sealed class TypeParser
        {
            private readonly string text;
            private readonly List<string> tokens;
            private readonly Dictionary<string, TypeVariable> variables = new Dictionary<string, TypeVariable>();
            private int position;

            public TypeParser(string text)
            {
                this.text = text ?? "";
                tokens = Regex.Matches(this.text, @"->|[A-Za-z_][A-Za-z0-9_]*|\S").Cast<Match>().Select(m => m.Value).ToList();
            }

            private string Peek => position < tokens.Count ? tokens[position] : null;

            private Exception Error(string expected)
            {
                return new FormatException($"Invalid type '{text.Trim()}': expected {expected} but found {(Peek == null ? "the end" : "'" + Peek + "'")}.");
            }

            private void Expect(string token)
            {
                if (Peek != token)
                    throw Error("'" + token + "'");
                position++;
            }

            private bool Accept(string token)
            {
                if (Peek != token)
                    return false;
                position++;
                return true;
            }

            private static bool IsName(string token) => token != null && (char.IsLetter(token[0]) || token[0] == '_');

            public MetaType ParseAll()
            {
                var type = ParseType();
                if (Peek != null)
                    throw Error("the end");
                return type;
            }

            // type := '(' [param (',' param)*] ')' ['->' type] | application ['->' type]
            private MetaType ParseType()
            {
                if (Accept("("))
                {
                    var types = new List<MetaType>();
                    var names = new List<string>();
                    if (!Accept(")"))
                    {
                        do
                        {
                            // An optional parameter name: "(x: Number) -> Number".
                            string name = null;
                            if (IsName(Peek) && position + 1 < tokens.Count && tokens[position + 1] == ":")
                            {
                                name = Peek;
                                position += 2;
                            }
                            names.Add(name);
                            types.Add(ParseType());
                        } while (Accept(","));
                        Expect(")");
                    }
                    if (Accept("->"))
                        return new FunctionType(new ParameterList(types, names), ParseType());
                    if (types.Count != 1 || names[0] != null)
                        throw Error("'->'");
                    return types[0];
                }
                var head = ParseApplication();
                return Accept("->") ? new FunctionType(ParseType(), head) : head;
            }

            // application := NAME atom* | atom
            private MetaType ParseApplication()
            {
                var head = ParseAtom();
                if (!(head is NamedType))
                    return head;
                var arguments = new List<MetaType>();
                while (IsName(Peek) || Peek == "(" || Peek == "{")
                    arguments.Add(ParseAtom());
                return arguments.Count == 0 ? head : new CompositeType(head, arguments.ToArray());
            }

            // atom := Name | variable | '(' type ')' | '{' [name ':' type (',' name ':' type)*] '}'
            private MetaType ParseAtom()
            {
                var token = Peek;
                if (IsName(token))
                {
                    position++;
                    if (char.IsUpper(token[0]))
                        return new NamedType(token);
                    if (!variables.TryGetValue(token, out var variable))
                        variables[token] = variable = new TypeVariable(token);
                    return variable;
                }
                if (Accept("("))
                {
                    var inner = ParseType();
                    Expect(")");
                    return inner;
                }
                if (Accept("{"))
                {
                    var types = new List<MetaType>();
                    var names = new List<string>();
                    if (!Accept("}"))
                    {
                        do
                        {
                            if (!IsName(Peek))
                                throw Error("a field name");
                            if (names.Contains(Peek))
                                throw new FormatException($"Invalid type '{text.Trim()}': the field '{Peek}' appears twice.");
                            names.Add(tokens[position++]);
                            Expect(":");
                            types.Add(ParseType());
                        } while (Accept(","));
                        Expect("}");
                    }
                    return new StructType(new ParameterList(types, names));
                }
                throw Error("a type");
            }
        }
    }
}
