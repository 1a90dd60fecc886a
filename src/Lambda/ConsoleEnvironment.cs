/*
 * Extends the built-in type environment with console commands that read or change the project's
 * environment, database and assignments. The static constructor registers each command under a
 * dotted name with a compiled type signature and a factory. Each factory casts the context to
 * IConsoleContext, fails when it is not one, and otherwise returns a LambdaFunction that reads its
 * arguments and calls the matching worker overload. Every worker wraps its body in
 * LambdaAction.Complete and checks the name with ParseGlobalName before going through the editor's
 * SyncContext to touch project state.
 */
using System;
using System.Linq;

using TreeLanguage.Core;
using TreeLanguage.Core.Actions;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Parsing;
using TreeLanguage.Utils;

using LambdaGUI.Forms;
using LambdaGUI.Utils;

using Utilities;


namespace LambdaGUI.Lambda
{
	public class ConsoleEnvironment
	{
		/// <summary>
		/// Seeded from the built-in environment and filled once in the static constructor, so
		/// Instance exposes the built-ins plus the seven console entries below.
		/// </summary>
		private static readonly LambdaEnvironment.EnvironmentBuilder _Builder;
		public static ITypeEnvironment Instance { get { return _Builder; } }

		static ConsoleEnvironment()
		{
			_Builder = TypeEnvironment.ToBuilder(BuiltInEnvironment.Instance);
			// Each signature's parameter order must match the argument indices its factory reads;
			// for example, Database.Set is (String, Type), so args[0] is read as the name literal
			// and args[1] is cast to TypeValue.
			_Builder.Add("Environment.Edit", TypeCompiler.CompileGlobal("(String) -> Action Void"), EnvironmentEdit);
			_Builder.Add("Environment.Contains", TypeCompiler.CompileGlobal("(String) -> Action Boolean"), EnvironmentContains);
			_Builder.Add("Database.Set", TypeCompiler.CompileGlobal("(String, Type) -> Action Void"), DatabaseSet);
			_Builder.Add("Database.Contains", TypeCompiler.CompileGlobal("(String) -> Action Boolean"), DatabaseContains);
			_Builder.Add("Database.Remove", TypeCompiler.CompileGlobal("(String) -> Action Boolean"), DatabaseRemove);
			_Builder.Add("Assignments.Remove", TypeCompiler.CompileGlobal("(String) -> Action Boolean"), AssignmentsRemove);
			_Builder.Add("Assignments.Contains", TypeCompiler.CompileGlobal("(String) -> Action Boolean"), AssignmentsContains);
		}

		/// <summary>
		/// Keeps only items that are INamedTopElement and whose name equals the given one (ordinal,
		/// case-sensitive), and yields the first match if there is any. An empty result makes the
		/// Do in EnvironmentEdit a no-op.
		/// </summary>
		private static IMaybe<INamedTopElement> FindTopElement(EnvironmentManager envManager, string name)
		{
			return envManager.Select(item => 
				Maybe.WhenAs<INamedTopElement>(item)
					.If(named => named.Name.Equals(name)))
					.IfFirst();
		}

		/// <summary>
		/// Turns the compiler's try-result into a stack action: an accepted name completes with the
		/// compiled name, and a rejected one fails with "Invalid global variable name.", so the
		/// workers' Continue bodies only see accepted names.
		/// </summary>
		private static IStackAction<string> ParseGlobalName(string rawName)
		{
			return LambdaCompiler.TryCompileGlobalVariableName(rawName).Leave(
				name => name.Complete(),
				_ => new Exception("Invalid global variable name.").Fail<string>());
		}

		private static IStackAction<ILambdaAction<LambdaVoid>> EnvironmentEdit(IConsoleContext context, string rawName)
		{
			EnvironmentManager envManager = context.Project.EnvManager;
			ITopElementEditor editor = context.Editor;

			// Parsing and the edit both happen when the resulting action runs, not when the
			// function is applied.
			return LambdaAction.Complete(() =>
				ParseGlobalName(rawName).Continue(name =>
					{
						// When no top element has the name, nothing is opened, yet the action
						// still completes with Void. Environment.Edit therefore does not report
						// unknown names.
						context.Editor.SyncContext.InvokeIfRequired(() =>
							FindTopElement(envManager, name)
								.Do(topElement => editor.Edit(topElement)));

						return LambdaStackMonad.Void;
					}));
		}

		private static IStackAction<ILambdaValue> EnvironmentEdit(IContext context)
		{
			IConsoleContext consoleContext = context as IConsoleContext;

			if (consoleContext == null)
				return LambdaStackMonad.Fail(new Exception("No context was provided."));

			// args[0] must be a literal; its text is passed on as the raw name.
			return new LambdaFunction(args => args[0].ContinueAsLiteral(name => EnvironmentEdit(consoleContext, name))).Complete<ILambdaValue>();
		}

		private static IStackAction<ILambdaAction<LambdaVoid>> DatabaseSet(IConsoleContext context, string rawName, TypeValue type)
		{
			IUniversalDatabase<DatabaseElement> database = context.Project.Database;

			IConverter converter = context.Converter;

			return LambdaAction.Complete(() =>
				   ParseGlobalName(rawName).Continue(name =>
				   {
					   UniversalType universalType;

					   try
					   {
						   // The type conversion runs on the calling thread, and only database.Set
						   // goes through the sync context. An exception thrown inside this try
						   // becomes a failed action instead of propagating.
						   universalType = converter.ConvertType(Substitutions.Empty, context.ExtraInfo, type.Type);
						   context.Editor.SyncContext.InvokeIfRequired(() => database.Set(name, universalType));
						   return LambdaStackMonad.Void;
					   }
					   catch (Exception e)
					   {
						   return e.Fail<LambdaVoid>();
					   }
				   }));
		}

		private static IStackAction<ILambdaValue> DatabaseSet(IContext context)
		{
			IConsoleContext consoleContext = context as IConsoleContext;

			if (consoleContext == null)
				return LambdaStackMonad.Fail(new Exception("No context was provided."));

			// args[1] must be a TypeValue; CastContinue hands it on together with the name literal
			// from args[0].
			return new LambdaFunction(args => args[0].ContinueAsLiteral(rawName => args[1].CastContinue<TypeValue>(type => DatabaseSet(consoleContext, rawName, type)))).Complete<ILambdaValue>();
		}


		private static IStackAction<ILambdaAction<BooleanValue>> DatabaseContains(IConsoleContext context, string rawName)
		{
			IUniversalDatabase<DatabaseElement> database = context.Project.Database;

			return LambdaAction.Complete(() =>
				ParseGlobalName(rawName).Continue(name =>
				{
					// The lookup runs on the sync context, and its boolean result is completed as
					// the action's value.
					return context.Editor.SyncContext.InvokeIfRequired(() => database.ContainsName(name).Complete());
				}));
		}

		private static IStackAction<ILambdaValue> DatabaseContains(IContext context)
		{
			IConsoleContext consoleContext = context as IConsoleContext;

			if (consoleContext == null)
				return LambdaStackMonad.Fail(new Exception("No context was provided."));

			return new LambdaFunction(args => args[0].ContinueAsLiteral(name => DatabaseContains(consoleContext, name))).Complete<ILambdaValue>();
		}


		private static IStackAction<ILambdaAction<BooleanValue>> EnvironmentContains(IConsoleContext context, string rawName)
		{
			EnvironmentManager envManager = context.Project.EnvManager;

			return LambdaAction.Complete(() =>
				ParseGlobalName(rawName).Continue(name =>
				{
					// A name counts as present when the environment's global type map has it as a
					// key. This is a different test from the top-element search used by
					// Environment.Edit.
					return context.Editor.SyncContext.InvokeIfRequired(() => envManager.Environment.GetGlobalTypes().ContainsKey(name).Complete());
				}));
		}

		private static IStackAction<ILambdaValue> EnvironmentContains(IContext context)
		{
			IConsoleContext consoleContext = context as IConsoleContext;

			if (consoleContext == null)
				return LambdaStackMonad.Fail(new Exception("No context was provided."));

			return new LambdaFunction(args => args[0].ContinueAsLiteral(name => EnvironmentContains(consoleContext, name))).Complete<ILambdaValue>();
		}


		private static IStackAction<ILambdaAction<BooleanValue>> DatabaseRemove(IConsoleContext context, string rawName)
		{
			IUniversalDatabase<DatabaseElement> database = context.Project.Database;

			return LambdaAction.Complete(() =>
				   ParseGlobalName(rawName).Continue(name =>
				   {
					   return context.Editor.SyncContext.InvokeIfRequired(() =>
					   {
						   try
						   {
							   // The result reports whether the name existed before the call, so
							   // removing "x" twice gives true and then false. Only a
							   // TypeCheckingException is turned into a failure here.
							   bool contains = database.ContainsName(name);

							   if (contains)
								   database.Remove(name);

							   return contains.Complete();
						   }
						   catch (TypeCheckingException e)
						   {
							   return e.Fail<BooleanValue>();
						   }
					   });
				   }));
		}

		private static IStackAction<ILambdaValue> DatabaseRemove(IContext context)
		{
			IConsoleContext consoleContext = context as IConsoleContext;

			if (consoleContext == null)
				return LambdaStackMonad.Fail(new Exception("No context was provided."));

			return new LambdaFunction(args => args[0].ContinueAsLiteral(name => DatabaseRemove(consoleContext, name))).Complete<ILambdaValue>();
		}


		private static IStackAction<ILambdaAction<BooleanValue>> AssignmentsRemove(IConsoleContext context, string rawName)
		{
			return LambdaAction.Complete(() =>
				ParseGlobalName(rawName).Continue(name =>
				{
					return context.Editor.SyncContext.InvokeIfRequired(() =>
					{
						try
						{
							// Only the first assignment with an exactly equal name is removed,
							// even if there are duplicates. Cast throws if an element reached
							// before the match is not an IAssignmentElement, and the catch below
							// turns that into a failed action.
							var assignment = context.Project.Assignments.Cast<IAssignmentElement>().FirstOrDefault(element => element.Name.Equals(name));

							if (assignment != null)
								context.Project.Assignments.Remove(assignment);

							return (assignment != null).Complete();
						}
						catch (Exception e)
						{
							return e.Fail<BooleanValue>();
						}
					});
				}));
		}

		private static IStackAction<ILambdaValue> AssignmentsRemove(IContext context)
		{
			IConsoleContext consoleContext = context as IConsoleContext;

			if (consoleContext == null)
				return LambdaStackMonad.Fail(new Exception("No context was provided."));

			return new LambdaFunction(args => args[0].ContinueAsLiteral(name => AssignmentsRemove(consoleContext, name))).Complete<ILambdaValue>();
		}


		private static IStackAction<ILambdaAction<BooleanValue>> AssignmentsContains(IConsoleContext context, string rawName)
		{
			return LambdaAction.Complete(() =>
				ParseGlobalName(rawName).Continue(name =>
				{	
						// This runs the same name test as AssignmentsRemove without removing
						// anything. No try surrounds it, so exceptions are not converted into
						// failures here.
						return context.Editor.SyncContext.InvokeIfRequired(() => context.Project.Assignments.Cast<IAssignmentElement>().Any(element => element.Name.Equals(name)).Complete());
				}));
		}

		private static IStackAction<ILambdaValue> AssignmentsContains(IContext context)
		{
			IConsoleContext consoleContext = context as IConsoleContext;

			if (consoleContext == null)
				return LambdaStackMonad.Fail(new Exception("No context was provided."));

			return new LambdaFunction(args => args[0].ContinueAsLiteral(name => AssignmentsContains(consoleContext, name))).Complete<ILambdaValue>();
		}
	}
}
