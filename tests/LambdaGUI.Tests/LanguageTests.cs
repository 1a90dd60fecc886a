/*
 * Loads a fixed set of definitions and checks the types inferred for them, the type errors
 * reported on load, and how the console evaluates them. Demo.Even and Demo.Odd refer to each
 * other, and Demo.Both uses Demo.Square before it is defined, so types must be inferred over the
 * whole program together. Evaluation is checked under a culture with a comma decimal separator,
 * and for lazy branches and ordered actions.
 */
using System.Globalization;
using System.Linq;
using TreeLanguage.Core.TypeChecking;
using Xunit;

namespace LambdaGUI.Tests
{
    /// <summary>
    /// The rules of the language that the console and the editors rest on, through programs the
    /// way the start loads them.
    /// </summary>
    public class LanguageTests
    {
        /// <summary>
        /// A name at column zero starts a definition; each deeper line is an operand of the line
        /// above it, and $regionstart/$regionend wrap lines without changing the result.
        /// </summary>
        private const string Code = @"
Demo.Pair
    extract
        first
            2
        second
            ""two""
Demo.Swap
    @Demo.Pair
    as [{first second}]
    return
        struct
            a
                second
            b
                first
Demo.Even
    function [n]
        if
            =
                n
                0
            true
            @Demo.Odd
                -
                    n
                    1
Demo.Odd
    function [n]
        if
            =
                n
                0
            false
            @Demo.Even
                -
                    n
                    1
Demo.Id
    function [v]
        v
Demo.Both
    list
        @Demo.Id
            1
        @Demo.Square
            2
Demo.Square
    function [x]
        *
            x
            x
Demo.Steps
    $regionstart Greeting
    @IO.Write
        ""step ""
    $regionend
    return
        @Demo.Square
            3
Demo.Half
    0.5
";

        [Fact]
        public void DefinitionsAreInferredTogether()
        {
            // Only Demo. globals are kept; each type passes through GlobalType.Independize before
            // printing, so Demo.Id reads "a -> a".
            var types = Program.LoadProject(Code).EnvManager.Environment.GlobalItems
                .Where(item => item.Key.StartsWith("Demo."))
                .ToDictionary(item => item.Key, item => GlobalType.Independize(item.Value.Type).ToString());
            Assert.Equal("Number -> Boolean", types["Demo.Odd"]);
            Assert.Equal("a -> a", types["Demo.Id"]);
            Assert.Equal("Action {a: String, b: Number}", types["Demo.Swap"]);
            Assert.Equal("List Number", types["Demo.Both"]);
            Assert.Equal("Action Number", types["Demo.Steps"]);

            // An if whose branches are Number and String fails on load, and the message names both
            // types.
            var mismatch = Assert.Throws<TypeCheckingException>(() => Program.LoadProject("Demo.Bad\n    if\n        true\n        1\n        \"one\"\n"));
            Assert.Contains("Number", mismatch.Message);
            Assert.Contains("String", mismatch.Message);
            Assert.Throws<TypeCheckingException>(() => Program.LoadProject("Demo.Bad\n    @IO.Read\n    as [x]\n"));
            // Applying f to itself has no finite type and is rejected on load.
            Assert.Throws<TypeCheckingException>(() => Program.LoadProject("Demo.Bad\n    function [f]\n        f\n            f\n"));
        }

        [Fact]
        public void ProgramsEvaluateLazilyAndInSequence() => Ui.Run(async () =>
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, yet 1.25 is read with a dot and 0.5 + 1.25
            // prints 1.75; the previous culture is put back right after.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            using (var session = new Session(Code))
            {
                // Number literals are written with a dot whatever the culture.
                await session.EnterAndWait("+ @Demo.Half 1.25", "1.75");
                CultureInfo.CurrentCulture = culture;
                Assert.Contains("\"a\": \"two\"", await session.EnterAndWait("@Demo.Swap", "}"));
                await session.EnterAndWait("@Demo.Odd 7", "true");
                // Even 4 is true, so the answer is 1 and the else branch / 1 0 is never evaluated;
                // otherwise a division error would replace the result.
                await session.EnterAndWait("if (@Demo.Even 4) 1 (/ 1 0)", "1");
                await session.EnterAndWait("list", "[]");
                // The write of "step " runs before the returned value, Square 3 = 9, is printed.
                await session.EnterAndWait("@Demo.Steps", "step 9");
            }
        });
    }
}
