// Replacement for the unavailable TreeLanguage library: universal (JSON-like) types, data writers and readers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TreeLanguage.Core.Runtime;

namespace TreeLanguage.Core.Cache
{
    public enum UniversalKind
    {
        Null,
        Number,
        String,
        Boolean,
        /// <summary>Any JSON value, kept as its raw text.</summary>
        Json,
        Array,
        Object,
    }

    /// <summary>The structure of convertible data: JSON number, string, bool, null, raw JSON, array, object.</summary>
    public sealed class UniversalType : IEquatable<UniversalType>
    {
        public static readonly UniversalType Null = new UniversalType(UniversalKind.Null, null, null);
        public static readonly UniversalType Number = new UniversalType(UniversalKind.Number, null, null);
        public static readonly UniversalType String = new UniversalType(UniversalKind.String, null, null);
        public static readonly UniversalType Boolean = new UniversalType(UniversalKind.Boolean, null, null);
        public static readonly UniversalType Json = new UniversalType(UniversalKind.Json, null, null);

        public UniversalKind Kind { get; }
        /// <summary>The item type of an array.</summary>
        public UniversalType Element { get; }
        /// <summary>The fields of an object, in order.</summary>
        public IReadOnlyList<KeyValuePair<string, UniversalType>> Fields { get; }

        private UniversalType(UniversalKind kind, UniversalType element, IReadOnlyList<KeyValuePair<string, UniversalType>> fields)
        {
            Kind = kind;
            Element = element;
            Fields = fields;
        }

        public static UniversalType Array(UniversalType element) => new UniversalType(UniversalKind.Array, element, null);

        public static UniversalType Object(IEnumerable<KeyValuePair<string, UniversalType>> fields)
        {
            return new UniversalType(UniversalKind.Object, null, fields.ToList());
        }

        public bool Equals(UniversalType other)
        {
            return other != null && other.Kind == Kind && Equals(other.Element, Element)
                && (Fields == null ? other.Fields == null : other.Fields != null && Fields.SequenceEqual(other.Fields));
        }

        public override bool Equals(object obj) => Equals(obj as UniversalType);

        public override int GetHashCode() => ToString().GetHashCode();

        public override string ToString()
        {
            switch (Kind)
            {
                case UniversalKind.Array: return "[" + Element + "]";
                case UniversalKind.Object: return "{" + string.Join(", ", Fields.Select(f => f.Key + ": " + f.Value)) + "}";
                default: return Kind.ToString().ToLowerInvariant();
            }
        }
    }

    /// <summary>Receives one value as a stream of tokens; writers write as they go.</summary>
    public interface IUniversalDataWriter : IDisposable
    {
        void WriteNull();
        void WriteNumber(double value);
        void WriteString(string value);
        void WriteBoolean(bool value);
        /// <summary>A complete JSON value, written as it is.</summary>
        void WriteJson(string json);
        void BeginArray();
        void EndArray();
        void BeginObject();
        void WriteName(string name);
        void EndObject();
    }

    /// <summary>Writes JSON text; indented when an indent is given.</summary>
    public abstract class TextDataWriter : IUniversalDataWriter
    {
        private readonly Stack<int> counts = new Stack<int>();
        private readonly string indent;
        private bool afterName;

        protected UniversalType Type { get; }
        /// <summary>Whether the next token starts a top-level value.</summary>
        protected bool AtTop => counts.Count == 0 && !afterName;

        protected TextDataWriter(UniversalType type, string indent)
        {
            Type = type;
            this.indent = indent;
        }

        /// <summary>Appends text to the output.</summary>
        protected abstract void Emit(string text);

        /// <summary>Called when a complete top-level value has been written.</summary>
        protected virtual void Completed()
        {
        }

        public virtual void Dispose()
        {
        }

        private void Prefix()
        {
            if (afterName)
            {
                afterName = false;
                return;
            }
            if (counts.Count > 0)
            {
                int count = counts.Pop();
                if (count > 0)
                    Emit(",");
                counts.Push(count + 1);
                NewLine();
            }
        }

        private void NewLine()
        {
            if (indent != null)
                Emit("\n" + string.Concat(Enumerable.Repeat(indent, counts.Count)));
        }

        private void Scalar(string text)
        {
            Prefix();
            Emit(text);
            if (counts.Count == 0)
                Completed();
        }

        public virtual void WriteNull() => Scalar("null");

        public void WriteNumber(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new InvalidOperationException($"The number {value} cannot be written as JSON.");
            Scalar(value.ToString("R", CultureInfo.InvariantCulture));
        }

        public void WriteString(string value) => Scalar(JsonText.Quote(value));

        public void WriteBoolean(bool value) => Scalar(value ? "true" : "false");

        public void WriteJson(string json) => Scalar(json.Trim());

        public void BeginArray()
        {
            Prefix();
            Emit("[");
            counts.Push(0);
        }

        public void EndArray() => End("]");

        public void BeginObject()
        {
            Prefix();
            Emit("{");
            counts.Push(0);
        }

        public void WriteName(string name)
        {
            Prefix();
            Emit(JsonText.Quote(name) + (indent != null ? ": " : ":"));
            afterName = true;
        }

        public void EndObject() => End("}");

        private void End(string bracket)
        {
            if (counts.Pop() > 0)
                NewLine();
            Emit(bracket);
            if (counts.Count == 0)
                Completed();
        }
    }

    /// <summary>Writes compact JSON to a text writer.</summary>
    public class JSONDataWriter : TextDataWriter
    {
        private readonly TextWriter writer;

        public JSONDataWriter(TextWriter writer, UniversalType type) : base(type, null)
        {
            this.writer = writer;
        }

        protected override void Emit(string text) => writer.Write(text);
    }

    /// <summary>Writes the value as indented JSON to a console, one line at a time; a void value writes nothing.</summary>
    public class ConsoleDataWriter : TextDataWriter
    {
        private readonly IThreadLogger logger;
        private readonly StringBuilder line = new StringBuilder();

        public ConsoleDataWriter(IThreadLogger logger, UniversalType type, char indentChar, int indentCount)
            : base(type, new string(indentChar, indentCount))
        {
            this.logger = logger;
        }

        public override void WriteNull()
        {
            // A top-level void is no output at all.
            if (!(AtTop && Type?.Kind == UniversalKind.Null))
                base.WriteNull();
        }

        protected override void Emit(string text)
        {
            int newLine = text.LastIndexOf('\n');
            if (newLine < 0)
            {
                line.Append(text);
                return;
            }
            line.Append(text, 0, newLine + 1);
            Flush();
            line.Append(text, newLine + 1, text.Length - newLine - 1);
        }

        protected override void Completed()
        {
            line.Append('\n');
            Flush();
        }

        private void Flush()
        {
            if (line.Length > 0)
                logger.Write(line.ToString());
            line.Clear();
        }
    }

    /// <summary>A source of one value of a universal type.</summary>
    public abstract class UniversalDataReader
    {
        public UniversalType Type { get; }

        protected UniversalDataReader(UniversalType type)
        {
            Type = type;
        }

        /// <summary>
        /// Reads the whole value, checked against Type: null, double, string, bool, RawJson, object[] (array)
        /// or KeyValuePair&lt;string, object&gt;[] (object, fields in the type's order).
        /// </summary>
        protected internal abstract object Read();

        /// <summary>Reads one complete value and writes it; nothing is written when the data does not fit the type.</summary>
        public static void WriteTo(UniversalDataReader reader, IUniversalDataWriter writer)
        {
            Write(reader.Read(), writer);
        }

        internal static void Write(object data, IUniversalDataWriter writer)
        {
            switch (data)
            {
                case null: writer.WriteNull(); break;
                case double number: writer.WriteNumber(number); break;
                case string text: writer.WriteString(text); break;
                case bool boolean: writer.WriteBoolean(boolean); break;
                case RawJson raw: writer.WriteJson(raw.Text); break;
                case object[] items:
                    writer.BeginArray();
                    foreach (var item in items)
                        Write(item, writer);
                    writer.EndArray();
                    break;
                case KeyValuePair<string, object>[] fields:
                    writer.BeginObject();
                    foreach (var field in fields)
                    {
                        writer.WriteName(field.Key);
                        Write(field.Value, writer);
                    }
                    writer.EndObject();
                    break;
            }
        }
    }

    internal sealed class RawJson
    {
        public readonly string Text;
        public RawJson(string text) { Text = text; }
    }

    /// <summary>Reads a JSON text as a value of the given type.</summary>
    public class JSONDataReader : UniversalDataReader
    {
        private readonly string json;

        public JSONDataReader(string json, UniversalType type) : base(type)
        {
            this.json = json ?? "";
        }

        protected internal override object Read()
        {
            var parser = new JsonText(json);
            var value = parser.ParseValue(Type);
            parser.ExpectEnd();
            return value;
        }
    }

    /// <summary>A small JSON parser checking the data against a universal type.</summary>
    internal sealed class JsonText
    {
        private readonly string text;
        private int pos;

        public JsonText(string text)
        {
            this.text = text;
        }

        public static string Quote(string value)
        {
            var result = new StringBuilder("\"");
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': result.Append("\\\""); break;
                    case '\\': result.Append("\\\\"); break;
                    case '\n': result.Append("\\n"); break;
                    case '\r': result.Append("\\r"); break;
                    case '\t': result.Append("\\t"); break;
                    case '\b': result.Append("\\b"); break;
                    case '\f': result.Append("\\f"); break;
                    default:
                        if (c < 0x20)
                            result.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            result.Append(c);
                        break;
                }
            }
            return result.Append('"').ToString();
        }

        public void ExpectEnd()
        {
            SkipBlanks();
            if (pos < text.Length)
                throw Error("Unexpected text after the value");
        }

        private Exception Error(string message)
        {
            int line = 1 + text.Take(pos).Count(c => c == '\n');
            return new FormatException($"{message} (line {line}, position {pos + 1}).");
        }

        private void SkipBlanks()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                pos++;
        }

        private char Peek()
        {
            SkipBlanks();
            return pos < text.Length ? text[pos] : '\0';
        }

        private void Expect(char c)
        {
            if (Peek() != c)
                throw Error($"'{c}' expected");
            pos++;
        }

        public object ParseValue(UniversalType type)
        {
            char c = Peek();
            switch (type.Kind)
            {
                case UniversalKind.Null:
                    ExpectWord("null");
                    return null;
                case UniversalKind.Boolean:
                    if (c == 't') { ExpectWord("true"); return true; }
                    ExpectWord("false");
                    return false;
                case UniversalKind.Number:
                    return ParseNumber();
                case UniversalKind.String:
                    return ParseString();
                case UniversalKind.Json:
                    int start = pos;
                    SkipAny();
                    return new RawJson(text.Substring(start, pos - start).Trim());
                case UniversalKind.Array:
                    var items = new List<object>();
                    Expect('[');
                    if (Peek() == ']')
                    {
                        pos++;
                        return items.ToArray();
                    }
                    do
                    {
                        items.Add(ParseValue(type.Element));
                    }
                    while (TryComma());
                    Expect(']');
                    return items.ToArray();
                case UniversalKind.Object:
                    var found = new Dictionary<string, object>();
                    Expect('{');
                    if (Peek() != '}')
                    {
                        do
                        {
                            Peek();
                            string name = ParseString();
                            Expect(':');
                            var field = type.Fields.FirstOrDefault(f => f.Key == name);
                            if (field.Key == null)
                                throw Error($"Unknown field \"{name}\"");
                            if (found.ContainsKey(name))
                                throw Error($"Duplicate field \"{name}\"");
                            found[name] = ParseValue(field.Value);
                        }
                        while (TryComma());
                    }
                    Expect('}');
                    var missing = type.Fields.FirstOrDefault(f => !found.ContainsKey(f.Key));
                    if (missing.Key != null)
                        throw Error($"Missing field \"{missing.Key}\"");
                    return type.Fields.Select(f => new KeyValuePair<string, object>(f.Key, found[f.Key])).ToArray();
                default:
                    throw Error("Unknown type");
            }
        }

        private bool TryComma()
        {
            if (Peek() != ',')
                return false;
            pos++;
            return true;
        }

        private void ExpectWord(string word)
        {
            Peek();
            if (string.CompareOrdinal(text, pos, word, 0, word.Length) != 0)
                throw Error($"{word} expected");
            pos += word.Length;
        }

        private double ParseNumber()
        {
            Peek();
            int start = pos;
            while (pos < text.Length && "+-0123456789.eE".IndexOf(text[pos]) >= 0)
                pos++;
            if (!double.TryParse(text.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                throw Error("A number expected");
            return value;
        }

        private string ParseString()
        {
            Expect('"');
            var result = new StringBuilder();
            while (true)
            {
                if (pos >= text.Length)
                    throw Error("Unterminated string");
                char c = text[pos++];
                if (c == '"')
                    return result.ToString();
                if (c != '\\')
                {
                    result.Append(c);
                    continue;
                }
                if (pos >= text.Length)
                    throw Error("Unterminated string");
                char e = text[pos++];
                switch (e)
                {
                    case 'n': result.Append('\n'); break;
                    case 't': result.Append('\t'); break;
                    case 'r': result.Append('\r'); break;
                    case 'b': result.Append('\b'); break;
                    case 'f': result.Append('\f'); break;
                    case '/': case '\\': case '"': result.Append(e); break;
                    case 'u':
                        if (pos + 4 > text.Length || !int.TryParse(text.Substring(pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                            throw Error("Bad \\u escape");
                        result.Append((char)code);
                        pos += 4;
                        break;
                    default:
                        throw Error($"Bad escape \\{e}");
                }
            }
        }

        /// <summary>Skips any well-formed JSON value.</summary>
        private void SkipAny()
        {
            switch (Peek())
            {
                case '"': ParseString(); break;
                case 't': ExpectWord("true"); break;
                case 'f': ExpectWord("false"); break;
                case 'n': ExpectWord("null"); break;
                case '[':
                    pos++;
                    if (Peek() == ']') { pos++; break; }
                    do SkipAny(); while (TryComma());
                    Expect(']');
                    break;
                case '{':
                    pos++;
                    if (Peek() == '}') { pos++; break; }
                    do
                    {
                        Peek();
                        ParseString();
                        Expect(':');
                        SkipAny();
                    }
                    while (TryComma());
                    Expect('}');
                    break;
                default: ParseNumber(); break;
            }
        }
    }
}
