/*
 * Exercises the runtime without opening an editor. A ConsoleContext is built over a loaded project
 * with NoEditor, and terms compiled from text are run against it. Values go to and from JSON
 * through ValueContext and TypedContext, and compiler and runtime errors are checked by their
 * messages. UI actions are completed through a ControlSyncContext from worker threads. Context and
 * Term are always used together: every term is compiled with UserTermSource.Generator and run in a
 * context built from the demo code or code passed in.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LambdaGUI.Forms;
using LambdaGUI.Lambda;
using LambdaGUI.LambdaTokens.Parsing;
using LambdaGUI.Utils;
using TreeLanguage.Core;
using TreeLanguage.Core.Actions;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Parsing;
using Utilities;
using Xunit;

namespace LambdaGUI.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Has no sync context and throws on Edit, so anything that tries to open an editor fails
        /// the test.
        /// </summary>
        private class NoEditor : ITopElementEditor
        {
            public ISyncContext SyncContext => null;
            public void Edit(INamedTopElement element) => throw new InvalidOperationException();
        }

        /// <summary>
        /// A null code argument falls back to Ui.DemoCode.
        /// </summary>
        private static ConsoleContext Context(string code = null)
            => new ConsoleContext(null, Program.LoadProject(code ?? Ui.DemoCode), new NoEditor(), new LambdaConverter());

        private static ILambdaTerm Term(string text) => LambdaCompiler.CompileTerm(UserTermSource.Generator, text);

        private static string Json(ConsoleContext context, string term) => new ValueContext(context, Term(term)).ToJSON(CancellationToken.None);

        [Fact]
        public void ContextsRoundTripValuesThroughJson()
        {
            using (var context = Context())
            {
                var point = new ValueContext(context, Term("@Demo.Point"));
                var json = point.ToJSON(CancellationToken.None);
                Assert.Equal("{\"x\":3,\"label\":\"three\"}", json);

                // A TypedContext built from the point's MetaType parses JSON of that record into a
                // lambda value, and ConvertToJSON turns it back into the same text.
                var typed = new TypedContext(context, point.MetaType);
                var read = typed.ConvertToLambda("{\"x\":4,\"label\":\"four\"}");
                Assert.Equal("{\"x\":4,\"label\":\"four\"}", typed.ConvertToJSON(read).Run(context, CancellationToken.None).Value);

                var numbers = new ValueContext(context, Term("@Demo.Numbers"));
                // The thunk from PrepareToRun is forced by Eager, and its result is completed
                // before conversion, giving [1,2,9].
                var eager = numbers.Eager(context.PrepareToRun(Term("@Demo.Numbers")).Thunk).Run(context, CancellationToken.None).Value;
                Assert.Equal("[1,2,9]", numbers.ConvertToJSON(eager.Complete()).Run(context, CancellationToken.None).Value);

                // Of PrepareToWrite's four parts, the first is discarded; write streams the value
                // through a JSONDataWriter built with universal, so Square 5 prints 25 with type
                // Number.
                var (_, type, universal, write) = context.PrepareToWrite(Term("@Demo.Square 5"));
                var text = new System.IO.StringWriter();
                _ = write(new JSONDataWriter(text, universal)).Run(context, CancellationToken.None).Value;
                Assert.Equal(("Number", "25"), (type.ToString(), text.ToString()));
            }
        }

        [Fact]
        public void OperatorsAndKeywordsCompileToTheirMeaning()
        {
            // Builds a struct with one member per operator: each operator text is split on
            // newlines, its first line is indented 12 spaces and its operands 16. For example,
            // ("sub", "-\n7\n2") becomes sub at 8 spaces, - at 12, and 7 and 2 at 16.
            var code = "Demo.All\n    struct\n" + string.Concat(new[]
            {
                ("sub", "-\n7\n2"), ("div", "/\n7\n2"), ("mod", "%\n7\n2"), ("sum", "+\n1\n2\n3"), ("product", "*\n2\n3\n4"),
                ("lt", "<\n1\n2"), ("le", "<=\n2\n2"), ("gt", ">\n1\n2"), ("ge", ">=\n1\n2"), ("eq", "=\n2\n2"), ("ne", "<>\n2\n2"),
                ("not", "not\ntrue"), ("and", "and\ntrue\nfalse"), ("or", "or\nfalse\ntrue"),
                ("if", "if\nfalse\n1\n2"), ("invoke", "invoke\n@Demo.Twice\n4"), ("list", "list\n1\n2"),
            }.Select(m => $"        {m.Item1}\n" + string.Concat(m.Item2.Split('\n').Select((line, i) => new string(' ', i == 0 ? 12 : 16) + line + "\n"))))
                + "Demo.Twice\n    function [n]\n        +\n            n\n            n\n";
            using (var context = Context(code))
                Assert.Equal("{\"sub\":5,\"div\":3.5,\"mod\":1,\"sum\":6,\"product\":24,\"lt\":true,\"le\":true,\"gt\":false,\"ge\":false," +
                    "\"eq\":true,\"ne\":false,\"not\":false,\"and\":false,\"or\":true,\"if\":2,\"invoke\":8,\"list\":[1,2]}", Json(context, "@Demo.All"));
        }

        [Fact]
        public void CompileAssignmentsReadsEachDefinition()
        {
            // Turning every newline into two CRLFs checks that CRLF endings and blank lines are
            // accepted; the names come back in order of appearance.
            var assignments = IndentLambdaCompiler.CompileAssignments(UserTermSource.Generator, Ui.DemoCode.Replace("\n", "\r\n\r\n"));
            Assert.Equal(new[] { "Demo.Square", "Demo.Describe", "Demo.Numbers", "Demo.Point", "Demo.Greet", "Demo.Count" }, assignments.Select(a => a.Name));

            // Accepts any exception type and returns its message.
            string Error(string code) => Assert.ThrowsAny<Exception>(() => IndentLambdaCompiler.CompileAssignments(UserTermSource.Generator, code)).Message;
            // The quoted token may start with a space.
            Assert.Matches("^Invalid token ' ?x'\\.$", Error("Demo.A\n    12 x\n"));
            Assert.Equal("Only variables can be used as functions.", Error("Demo.A\n    true\n        1\n"));
            Assert.Equal("Subtraction must have two terms.", Error("Demo.A\n    -\n        1\n        2\n        3\n"));
            Assert.Equal("'if' must have three terms.", Error("Demo.A\n    if\n        true\n        1\n"));
            // A definition with no body lines, followed by another definition, is reported as
            // empty code.
            Assert.Equal("Code was empty.", Error("Demo.A\nDemo.B\n    1\n"));
            // An indented line with no global name above it fails.
            Assert.Equal("Expected global name.", Error("    1\n"));
        }

        [Fact]
        public void StringifyListsTheFailingTermsInnermostFirst()
        {
            using (var context = Context("Demo.Inverse\n    function [n]\n        /\n            1\n            n\n"))
            {
                // Inverse 0 divides by zero. Stringify puts the message first, then each enclosing
                // term from innermost out: "  in '" before the first line, four spaces before the
                // following lines, and a closing quote after the last one.
                var error = context.PrepareToRun(Term("@Demo.Inverse 0")).Thunk.Run(context, CancellationToken.None).Error;
                var nl = Environment.NewLine;
                Assert.Equal(string.Join(nl, "Division by zero.", "  in '/", "    1", "    n'", "  in '@Demo.Inverse", "    0'"), error.Stringify());
                // A stack item made of nulls adds nothing, so only the message is printed.
                Assert.Equal("plain", new StackError(new Exception("plain"), new[] { new StackItem(null, null) }).Stringify());
            }
        }

        /// <summary>
        /// Adds the action's Execute step and runs it with a null context; abort defaults to a
        /// token that never cancels.
        /// </summary>
        private static RunResult<T> Execute<T>(IStackAction<ILambdaAction<T>> action, CancellationToken abort = default) where T : ILambdaValue
            => action.Continue(a => a.Execute()).Run(null, abort);

        [Fact]
        public void UIActionsCompleteOnTheInterfaceThread() => Ui.Run(async () =>
        {
            var sync = new ControlSyncContext(Ui.Host);
            Action<StringValue> later = null;
            // CompleteDelayed hands the callback a done delegate; the run on the worker stays
            // incomplete (still so after 50 ms) until done is called with a value.
            var asked = UIAction.CompleteDelayed<StringValue>(sync, (Action<StringValue> done) => later = done);
            var run = Task.Run(() => Execute(asked));
            await Ui.Until(() => later != null, "the request");
            await Task.Delay(50);
            Assert.False(run.IsCompleted);
            later(new StringValue("typed"));
            Assert.Equal("typed", (await run).Value.Value);

            // The callback form that takes an IErrorMonad passes an error through, and an
            // exception thrown by the callback also ends as the run's error.
            var refused = await Task.Run(() => Execute(UIAction.CompleteDelayed<StringValue>(sync, (Action<IErrorMonad<StringValue>> done) => done(ErrorMonad.Error<StringValue>(new Exception("refused"))))));
            Assert.Equal("refused", refused.Error.Message);
            var thrown = await Task.Run(() => Execute(UIAction.CompleteDelayed<StringValue>(sync, (Action<StringValue> done) => throw new Exception("broken"))));
            Assert.Equal("broken", thrown.Error.Message);
            // The overload with a plain Action completes with LambdaVoid.Value.
            Assert.Same(LambdaVoid.Value, (await Task.Run(() => Execute(UIAction.CompleteDelayed(sync, (Action done) => done())))).Value);

            var thread = 0;
            // CompleteOnMainThread runs the function on the thread that awaits the test code, not
            // on the Task.Run worker, and returns its value, 3.
            var main = await Task.Run(() => Execute(UIAction.CompleteOnMainThread(sync, token => { thread = Thread.CurrentThread.ManagedThreadId; return new NumberValue(3); })));
            Assert.Equal(3, main.Value.Value);
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, thread);

            // Stop while the value is awaited: the run ends without a result.
            later = null;
            var stop = new CancellationTokenSource();
            var stopped = Task.Run(() => Execute(UIAction.CompleteDelayed<StringValue>(sync, (Action<StringValue> done) => later = done), stop.Token));
            await Ui.Until(() => later != null, "the request");
            stop.Cancel();
            var result = await stopped;
            // After cancellation, Value throws StackMonadNoResultException, and the late call to
            // later must not throw.
            Assert.Throws<StackMonadNoResultException>(() => result.Value);
            later(new StringValue("too late"));
        });
    }
}
