/*
 * Turns a recognised application term into its matching token class, with one override per shape
 * of application. Every token is built from the whole App held here. The decomposed operands are
 * not used, except the operand array for sums, products, conjunctions and disjunctions, and the
 * struct term for extracts.
 */
using TreeLanguage.Core;
using static TreeLanguage.Core.EnvironmentManager;

namespace LambdaGUI.LambdaTokens
{
    public class LambdaTokenApplicationReader : ApplicationReader<LambdaToken>
    {
        /// <summary>
        /// Both fields are fixed at construction, so one reader serves exactly one application
        /// term.
        /// </summary>
        private readonly EnvironmentManager.Page<ICodedTopElement> EnvPage;
        private readonly IApplicationTerm App;

        public LambdaTokenApplicationReader(EnvironmentManager.Page<ICodedTopElement> envPage, IApplicationTerm app)
        {
            EnvPage = envPage;
            App = app;
        }

        /// <summary>
        /// A plain call of a variable function gets the generic ApplicationToken.
        /// </summary>
        public override LambdaToken IsApplication(IVariableTerm function)
        {
            return new ApplicationToken(EnvPage, App);
        }

        /// <summary>
        /// N-ary operators also receive their operand array alongside the application.
        /// </summary>
        public override LambdaToken IsConjunction(IArrayTerm array)
        {
            return new AndToken(EnvPage, App, array);
        }


        public override LambdaToken IsDisjunction(IArrayTerm array)
        {
            return new OrToken(EnvPage, App, array);
        }

        /// <summary>
        /// Binary operators leave left and right unused and pass only App.
        /// </summary>
        public override LambdaToken IsDivide(ILambdaTerm left, ILambdaTerm right)
        {
            return new DivideToken(EnvPage, App);
        }

        public override LambdaToken IsEqual(ILambdaTerm left, ILambdaTerm right)
        {
            return new EqualsToken(EnvPage, App);
        }


        /// <summary>
        /// An extract is built by StructToken's factory from the struct term rather than by a
        /// constructor.
        /// </summary>
        public override LambdaToken IsExtract(IStructTerm structTerm)
        {
            return StructToken.MakeExtract(EnvPage, structTerm, App);
        }

        public override LambdaToken IsGreaterThan(ILambdaTerm left, ILambdaTerm right)
        {
            return new GreaterThanToken(EnvPage, App);
        }

        public override LambdaToken IsGreaterThanOrEqualTo(ILambdaTerm left, ILambdaTerm right)
        {
            return new GreaterThanOrEqualToken(EnvPage, App);
        }

        public override LambdaToken IsIf(ILambdaTerm condition, ILambdaTerm then, ILambdaTerm otherwise)
        {
            return new IfToken(EnvPage, App);
        }

        /// <summary>
        /// An invocation has no operands to pass.
        /// </summary>
        public override LambdaToken IsInvocation()
        {
            return new InvocationToken(EnvPage, App);
        }

        public override LambdaToken IsLessThan(ILambdaTerm left, ILambdaTerm right)
        {
            return new LessThanToken(EnvPage, App);
        }

        public override LambdaToken IsLessThanOrEqualTo(ILambdaTerm left, ILambdaTerm right)
        {
            return new LessThanOrEqualToken(EnvPage, App);
        }

        public override LambdaToken IsModulus(ILambdaTerm left, ILambdaTerm right)
        {
            return new ModToken(EnvPage, App);
        }

        /// <summary>
        /// Unary not and return also get only App.
        /// </summary>
        public override LambdaToken IsNot(ILambdaTerm operand)
        {
            return new NegationToken(EnvPage, App);
        }

        public override LambdaToken IsNotEqual(ILambdaTerm left, ILambdaTerm right)
        {
            return new NotEqualsToken(EnvPage, App);
        }

        public override LambdaToken IsProduct(IArrayTerm array)
        {
            return new MultToken(EnvPage, App, array);
        }

        public override LambdaToken IsReturn(ILambdaTerm operand)
        {
            return new ReturnToken(EnvPage, App);
        }

        public override LambdaToken IsSubtract(ILambdaTerm left, ILambdaTerm right)
        {
            return new MinusToken(EnvPage, App);
        }

        public override LambdaToken IsSum(IArrayTerm array)
        {
            return new SumToken(EnvPage, App, array);
        }
    }
}
