/*
 * Type-checks lambda terms for a project and turns their running values into a universal data
 * form, JSON text, or back into lambda values. ConsoleContext.PrepareToRun records the ExtraInfo
 * of the most recently prepared term, and every type conversion here reads that ExtraInfo through
 * the context, so a term is prepared before its type is converted. TypedContext pairs a context
 * with one MetaType; ValueContext also binds a prepared term's thunk, and the extension methods
 * give the same preparation without a ValueContext.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using Utilities;

namespace LambdaGUI.Lambda
{
    public class ConsoleContext : IConsoleContext
    {
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only sets the Disposed flag; derived classes can override this to release their own
        /// resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Disposed = true;
        }

        public bool Disposed { get; private set; }

        public ILambdaProject Project { get; }
        /// <summary>
        /// Null until the first PrepareToRun call, then replaced by each later call, so conversions
        /// use the info of the last prepared term.
        /// </summary>
        public IExtraInfo ExtraInfo { get; private set; }

        public Forms.ITopElementEditor Editor { get; }
        public IConverter Converter { get; }
        public IThreadLogger Logger { get; }

        public ConsoleContext(IThreadLogger logger, ILambdaProject project, Forms.ITopElementEditor editor, IConverter converter)
        {
            Logger = logger;
            // Project and editor are required and rejected when null, while logger and converter
            // are stored as given.
            Project = project ?? throw new InvalidOperationException("LambdaProject cannot be null.");
            Editor = editor ?? throw new InvalidOperationException("TopElementEditor cannot be null.");
            Converter = converter;
        }

        public virtual RunInfo PrepareToRun(ILambdaTerm term)
        {
            RunInfo runInfo = TypeEnvironment.PrepareToRun(Project.EnvManager.Environment, term, false);
            ExtraInfo = runInfo.ExtraInfo;
            return runInfo;
        }

        /// <summary>
        /// Both hooks do nothing and complete at once here; derived contexts can override them to
        /// do work before a run or before editing resumes.
        /// </summary>
        public virtual Task PrepareForExecution()
        {
            return Task.CompletedTask;
        }

        public virtual Task PrepareForEdition()
        {
            return Task.CompletedTask;
        }
    }

    public class TypedContext
    {
        public IConsoleContext Context { get; }
        public MetaType MetaType { get; }

        /// <summary>
        /// Recomputed on every read from the context's current ExtraInfo, so its result can change
        /// after another term is prepared.
        /// </summary>
        public UniversalType UniversalType => GetUniversalType();

        public TypedContext(IConsoleContext context, MetaType metaType)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
            MetaType = metaType ?? throw new ArgumentNullException(nameof(metaType));
        }

        private UniversalType GetUniversalType()
        {
            return Context.Converter.ConvertType(Substitutions.Empty, Context.ExtraInfo, MetaType);
        }

        public IStackAction<LambdaVoid> ConvertToUniversalValue(IStackAction<ILambdaValue> thunk, IUniversalDataWriter writer)
        {
            return Context.Converter.ConvertValue(false, Substitutions.Empty, MetaType, thunk, writer);
        }

        public IStackAction<string> ConvertToString(IStackAction<ILambdaValue> thunk, Func<StringWriter, UniversalType, IUniversalDataWriter> getWriter)
        {
            // The buffer receives everything the writer produces; its text is read in Select,
            // which is chained before Finally disposes the writer and then the buffer.
            StringWriter buffer = new StringWriter();
            IUniversalDataWriter writer = getWriter(buffer, UniversalType);

            return ConvertToUniversalValue(thunk, writer)
                .Select(_ => buffer.ToString())
                .Finally(() =>
                {
                    writer.Dispose();
                    buffer.Dispose();
                });
        }

        public IStackAction<string> ConvertToJSON(IStackAction<ILambdaValue> thunk)
        {
            return ConvertToString(thunk, (sw, ut) => new JSONDataWriter(sw, ut));
        }

        public IStackAction<ILambdaValue> ConvertToLambda(string json)
        {
            return Context.Converter.ConvertValue(Substitutions.Empty, MetaType, new JSONDataReader(json, UniversalType));
        }

        /// <summary>
        /// Round-trips the value through JSON: the thunk is written to a JSON string, which
        /// ConvertToLambda reads back with the same MetaType as a new lambda value.
        /// </summary>
        public IStackAction<ILambdaValue> Eager(IStackAction<ILambdaValue> thunk)
        {
            return ConvertToJSON(thunk)
                .Continue(ConvertToLambda);
        }
    }

    public class ValueContext : TypedContext
    {
        private readonly RunInfo RunInfo;

        /// <summary>
        /// The base class gets the contained type of the run type, while the thunk is kept so
        /// ConvertToJSON can run it.
        /// </summary>
        public ValueContext(IConsoleContext context, RunInfo runInfo) : base(context, runInfo.Type.ContainedType)
        {
            RunInfo = runInfo;
        }

        /// <summary>
        /// Preparing the term here also updates the context's ExtraInfo that UniversalType reads.
        /// </summary>
        public ValueContext(IConsoleContext context, ILambdaTerm term) : this(context, context.PrepareToRun(term))
        {
        }

        public IStackAction<string> ConvertToJSON()
        {
            return ConvertToJSON(RunInfo.Thunk);
        }

        public string ToJSON(CancellationToken abortToken)
        {
            // Runs the action on this context and waits for its result, so the call blocks until
            // the JSON is built or the token aborts it.
            return ConvertToJSON().Run(Context, abortToken).Value;
        }
    }

    public static class ConsoleContextExtensions
    {
        public static UniversalType ToUniversalType(this IConsoleContext context, MetaType type)
        {
            return context.Converter.ConvertType(Substitutions.Empty, context.ExtraInfo, type);
        }

        public static (RunInfo, MetaType, UniversalType, Func<IUniversalDataWriter, IStackAction<LambdaVoid>>) PrepareToWrite(this IConsoleContext context, ILambdaTerm term)
        {
            RunInfo runInfo = context.PrepareToRun(term);
            // Unlike ValueContext, the type comes from passing the whole run type to
            // GlobalType.Independize rather than from ContainedType.
            MetaType type = GlobalType.Independize(runInfo.Type);
            TypedContext tc = new TypedContext(context, type);

            // The last element lets the caller pick the writer, streaming the thunk's value to it
            // each time it is invoked.
            return (
                runInfo,
                type,
                tc.UniversalType,
                writer => tc.ConvertToUniversalValue(runInfo.Thunk, writer)
            );
        }
    }
}
