// Replacement for the unavailable TreeLanguage library: conversion between language values and universal data.
using System;
using System.Collections.Generic;
using System.Linq;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using Utilities;

namespace TreeLanguage.Core.Cache
{
    public interface IConverter
    {
        /// <summary>The universal type of a language type; throws for types that have none (functions, Type).</summary>
        UniversalType ConvertType(Substitutions s, IExtraInfo info, MetaType type);

        /// <summary>Evaluates the thunk as deep as the type requires and writes it; an action is run and its result written.</summary>
        IStackAction<LambdaVoid> ConvertValue(bool flag, Substitutions s, MetaType type, IStackAction<ILambdaValue> thunk, IUniversalDataWriter writer);

        /// <summary>Reads a fully evaluated value.</summary>
        IStackAction<ILambdaValue> ConvertValue(Substitutions s, MetaType type, UniversalDataReader reader);
    }

    public class LambdaConverter : IConverter
    {
        public UniversalType ConvertType(Substitutions s, IExtraInfo info, MetaType type)
        {
            return ToUniversalType(s.Apply(type));
        }

        public IStackAction<LambdaVoid> ConvertValue(bool flag, Substitutions s, MetaType type, IStackAction<ILambdaValue> thunk, IUniversalDataWriter writer)
        {
            var universalType = ConvertType(s, null, type);
            return StackMonad.Delay(() => Write(thunk, universalType, writer)).Select(_ => LambdaVoid.Value);
        }

        public IStackAction<ILambdaValue> ConvertValue(Substitutions s, MetaType type, UniversalDataReader reader)
        {
            return StackMonad.Delay(() => ToValue(reader.Read()));
        }

        private static UniversalType ToUniversalType(MetaType type)
        {
            switch (type)
            {
                case NamedType named:
                    switch (named.Name)
                    {
                        case "Number": return UniversalType.Number;
                        case "String": return UniversalType.String;
                        case "Boolean": return UniversalType.Boolean;
                        case "Void": return UniversalType.Null;
                        case "JsonString": return UniversalType.Json;
                    }
                    break;
                case CompositeType composite when composite.Members.Count == 2 && composite.Members[0] is NamedType constructor:
                    if (constructor.Name == BuiltInTypes.ListConstructor.Name)
                        return UniversalType.Array(ToUniversalType(composite.Members[1]));
                    if (constructor.Name == BuiltInTypes.ActionConstructor.Name)
                        return ToUniversalType(composite.Members[1]);
                    break;
                case StructType structType:
                    var fields = structType.Parameters;
                    return UniversalType.Object(fields.Names.Select((name, i) => new KeyValuePair<string, UniversalType>(name, ToUniversalType(fields.Members[i]))));
                case TypeVariable _:
                    // A closed term of a fully polymorphic type has no value (an empty list's items): nothing is ever written.
                    return UniversalType.Null;
            }
            throw new NotSupportedException($"Values of type {type} cannot be converted.");
        }

        /// <summary>The language type of the data of a universal type.</summary>
        internal static MetaType ToMetaType(UniversalType type)
        {
            switch (type.Kind)
            {
                case UniversalKind.Number: return BuiltInTypes.Number;
                case UniversalKind.String: return BuiltInTypes.String;
                case UniversalKind.Boolean: return BuiltInTypes.Boolean;
                case UniversalKind.Json: return BuiltInTypes.JsonString;
                case UniversalKind.Array: return BuiltInTypes.List(ToMetaType(type.Element));
                case UniversalKind.Object:
                    return new StructType(new ParameterList(type.Fields.Select(f => ToMetaType(f.Value)), type.Fields.Select(f => f.Key)));
                default: return BuiltInTypes.Void;
            }
        }

        /// <summary>The value of data read by a UniversalDataReader; raw JSON becomes a string.</summary>
        internal static IStackAction<ILambdaValue> ToValue(object data)
        {
            return Value(data).Complete();
        }

        private static ILambdaValue Value(object data)
        {
            switch (data)
            {
                case null: return LambdaVoid.Value;
                case double number: return new NumberValue(number);
                case string text: return new StringValue(text);
                case bool boolean: return BooleanValue.Of(boolean);
                case RawJson raw: return new StringValue(raw.Text);
                case object[] items: return new ListValue(items.Select(ToValue).ToList());
                case KeyValuePair<string, object>[] fields:
                    return new StructValue(fields.Select(f => new KeyValuePair<string, IStackAction<ILambdaValue>>(f.Key, ToValue(f.Value))).ToList());
                default: throw new InvalidOperationException($"Unknown data {data}.");
            }
        }

        /// <summary>Evaluates and writes a value of the given universal type; action values are run first.</summary>
        private static IStackAction<Utilities.Void> Write(IStackAction<ILambdaValue> thunk, UniversalType type, IUniversalDataWriter writer)
        {
            return thunk.Continue(value => value is Actions.ILambdaAction<ILambdaValue> action
                ? Write(action.Execute(), type, writer)
                : WriteValue(value, type, writer));
        }

        private static IStackAction<Utilities.Void> WriteValue(ILambdaValue value, UniversalType type, IUniversalDataWriter writer)
        {
            switch (type.Kind)
            {
                case UniversalKind.Null:
                    writer.WriteNull();
                    return Done;
                case UniversalKind.Number when value is NumberValue number:
                    writer.WriteNumber(number.Value);
                    return Done;
                case UniversalKind.String when value is StringValue text:
                    writer.WriteString(text.Value);
                    return Done;
                case UniversalKind.Json when value is StringValue json:
                    // Checked first, so that invalid JSON fails instead of corrupting the output.
                    new JSONDataReader(json.Value, UniversalType.Json).Read();
                    writer.WriteJson(json.Value);
                    return Done;
                case UniversalKind.Boolean when value is BooleanValue boolean:
                    writer.WriteBoolean(boolean.Value);
                    return Done;
                case UniversalKind.Array when value is ListValue list:
                    writer.BeginArray();
                    return WriteItems(list.Items.Select(item => (item, type.Element)).ToList(), 0, null, writer)
                        .Select(_ => { writer.EndArray(); return Utilities.Void.Instance; });
                case UniversalKind.Object when value is StructValue structure:
                    writer.BeginObject();
                    var fields = type.Fields.Select(f => (structure.Field(f.Key).Else(() => new InvalidOperationException($"The struct has no field '{f.Key}'.").Fail<ILambdaValue>()), f.Value)).ToList();
                    return WriteItems(fields, 0, type.Fields.Select(f => f.Key).ToList(), writer)
                        .Select(_ => { writer.EndObject(); return Utilities.Void.Instance; });
            }
            return new InvalidCastException($"Cannot write {StackMonad.Describe(value)} as {type}.").Fail<Utilities.Void>();
        }

        private static IStackAction<Utilities.Void> WriteItems(List<(IStackAction<ILambdaValue> thunk, UniversalType type)> items, int index, List<string> names, IUniversalDataWriter writer)
        {
            if (index == items.Count)
                return Done;
            if (names != null)
                writer.WriteName(names[index]);
            return Write(items[index].thunk, items[index].type, writer).Continue(_ => WriteItems(items, index + 1, names, writer));
        }

        private static IStackAction<Utilities.Void> Done => Utilities.Void.Instance.Complete();
    }
}
